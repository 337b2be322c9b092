// Stand-in for the JwtCore package, which no registry serves: only the members that
// src/Program.cs calls, handing the work on to the JWT package (HMAC SHA-256, Base64Url).
using System;
using System.Text;
using JWT;
using JWT.Algorithms;
using Newtonsoft.Json;

namespace JwtCore
{
    public enum JwtHashAlgorithm
    {
        HS256
    }

    public class DefaultJsonSerializer : IJsonSerializer
    {
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);

        public object Deserialize(Type type, string json) => JsonConvert.DeserializeObject(json, type);
    }

    public static class JsonWebToken
    {
        public static IJsonSerializer JsonSerializer { get; set; } = new DefaultJsonSerializer();

        public static string Encode(object payload, string key, JwtHashAlgorithm algorithm)
        {
            var encoder = new JwtEncoder(new HMACSHA256Algorithm(), JsonSerializer, new JwtBase64UrlEncoder());
            return encoder.Encode(payload, Encoding.UTF8.GetBytes(key));
        }

        public static string Decode(string token, string key, bool verify)
        {
            var validator = new JwtValidator(JsonSerializer, new UtcDateTimeProvider());
            var decoder = new JwtDecoder(JsonSerializer, validator, new JwtBase64UrlEncoder(), new HMACSHA256Algorithm());
            return decoder.Decode(token, Encoding.UTF8.GetBytes(key), verify);
        }
    }
}
