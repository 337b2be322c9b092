// Stand-in for the vendor's authorisation server, which is a licence server: it listens on
// 127.0.0.1 port 14587, prints each request it decodes, and always refuses (msgTypes 99, Errors):
// "1" (AppIDNotExist) for CheckUser and ModifyPW, "4" (TokenIsBad) for anything else.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JwtCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TokenServer
{
    class Program
    {
        const int ValueIsToken = 100, CheckUser = 0, ModifyPW = 3, Errors = 99;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 14587);
            listener.Start();
            Console.WriteLine("Token server stand-in listening on 127.0.0.1:14587");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("connection failed: " + ex.Message);
                    }
                }
            }
        }

        static void Answer(NetworkStream stream)
        {
            JObject request = JObject.Load(new JsonTextReader(new StreamReader(stream, Encoding.ASCII)));
            int appid = (int)request["appid"];
            string errorCode = "4";
            try
            {
                JObject decoded = request;
                if ((int)request["msgTypes"] == ValueIsToken)
                {
                    decoded = JObject.Parse(JsonWebToken.Decode((string)request["value"], "JWT_SECRET_PLACEHOLDER" + appid, true));
                }
                Console.WriteLine("request: " + decoded.ToString(Formatting.None));
                int msgTypes = (int)decoded["msgTypes"];
                if (msgTypes == CheckUser || msgTypes == ModifyPW)
                {
                    errorCode = "1";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("request not decoded: " + ex.Message);
            }

            var answer = new JObject { ["appid"] = appid, ["msgTypes"] = Errors, ["value"] = errorCode, ["date"] = request["date"] };
            byte[] bytes = Encoding.ASCII.GetBytes(answer.ToString(Formatting.None));
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
