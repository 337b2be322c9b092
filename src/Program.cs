/*
 * Runs a console licensing agent that registers this machine with a remote token server, keeps the
 * resulting token in Token.txt, and then serves local clients over TCP. At startup Main either
 * reads the saved "token,APPID,port" line and revalidates it with the server and a machine hash
 * from GetMacAddress, or walks the user through registration and an optional password change. Once
 * validated, it listens on the configured port, checks each request's timestamp, and relays
 * CheckRole and LoginOut requests to the server together with the stored token. ConnectServer
 * wraps outgoing server traffic in HS256 JWTs, while SendSocketMsg DES-encrypts local replies that
 * carry a nonzero appid. Static fields hold the validated state that these steps share.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Linq;
using JwtCore;

namespace Y3_Token_Dog
{
    class Dog
    {

        /// <summary>
        /// APPID read from Token.txt or typed at registration; it is printed in the banner and
        /// written back to the file.
        /// </summary>
        private static int _SaveAPPID = 0;
        /// <summary>
        /// Listening port; it stays 4588 unless the file's third field or the registration prompt
        /// sets another value.
        /// </summary>
        private static int _SavePort = 4588;
        /// <summary>
        /// Server-confirmed APPID; it stays 0 until a token check succeeds, and ConnectServer uses
        /// it to fill requests whose appid is 0.
        /// </summary>
        private static int APPID = 0;
        
        
        private static string PW = string.Empty;
        /// <summary>
        /// Saved token from field 0 of Token.txt, appended to every relayed CheckRole and LoginOut
        /// request.
        /// </summary>
        private static string Token = string.Empty;
        /// <summary>
        /// ClientID, URL and Qty are filled from fields 3, 5 and 4 of the ReturnClientID reply; Qty
        /// is printed once at startup.
        /// </summary>
        private static string ClientID = string.Empty;
        private static string URL = string.Empty;
        private static string Qty = string.Empty;
        private static DateTime dateNow = DateTime.Now;
        private class DesEncrypt
        {
            /// <summary>
            /// Serializes the whole object, including its current msgTypes and date, and returns
            /// the ciphertext as Base64.
            /// </summary>
            public static string Encrypt(ResultValue resultValue)
            {
                // The key string is the four-character prefix followed by the appid digits: the
                // DES key is its first 8 characters, and the IV is the same string with a leading
                // "q", cut to 8. For example, appid 12345678 gives key = prefix + "1234" and IV =
                // "q" + prefix + "123". An appid with fewer than four digits leaves the string
                // shorter than 8 characters, and Substring throws.
                string key = "XXXX" + resultValue.appid.ToString();
                byte[] rbKey = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                byte[] rbIV = Encoding.ASCII.GetBytes(key.Insert(0, "q").Substring(0, 8));
                DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();
                using (var msEncrypt = new MemoryStream())
                {
                    var crStream = new CryptoStream(msEncrypt, descsp.CreateEncryptor(rbKey, rbIV), CryptoStreamMode.Write);
                    // StreamWriter defaults to UTF-8, which matches the UTF-8 decoding in Decrypt.
                    var swEncrypt = new StreamWriter(crStream);
                    swEncrypt.Write(JsonConvert.SerializeObject(resultValue));

                    // Order matters: the writer flush pushes buffered text into the crypto stream,
                    // and FlushFinalBlock pads and writes the last block; reading the length
                    // before both would cut the ciphertext short.
                    swEncrypt.Flush();
                    crStream.FlushFinalBlock();
                    msEncrypt.Flush();
                    // GetBuffer can be larger than the data written, so only Length bytes are
                    // encoded.
                    return Convert.ToBase64String(msEncrypt.GetBuffer(), 0, (int)msEncrypt.Length);

                }

            }

            /// <summary>
            /// Only appid and value are taken from the wrapper. The decrypted JSON becomes a new
            /// ResultValue that replaces the wrapper, so the caller sees the inner message type and
            /// date.
            /// </summary>
            public static ResultValue Decrypt(ResultValue resultValue)
            {
                string  key = "XXXX" + resultValue.appid.ToString(); 
                byte[] rbKey = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                byte[] rbIV = Encoding.ASCII.GetBytes(key.Insert(0,"q").Substring(0, 8));
                DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();


                // A non-Base64 value throws FormatException, and a wrong key or damaged data makes
                // FlushFinalBlock throw a CryptographicException; in the listener loop both end up
                // in its catch.
                byte[] inputByteArray = Convert.FromBase64String(resultValue.value);

                using (var msDecrypt = new MemoryStream())
                {
                    var csInput = new CryptoStream(msDecrypt, descsp.CreateDecryptor(rbKey, rbIV), CryptoStreamMode.Write);
                    csInput.Write(inputByteArray, 0, inputByteArray.Length);
                    csInput.FlushFinalBlock();
                    string result = Encoding.UTF8.GetString(msDecrypt.ToArray());
                    return JsonConvert.DeserializeObject<ResultValue>(result);

                }
            }


        }


        /// <summary>
        /// The outer loop restarts through continue or the StepStart label whenever the token file
        /// changes. It ends through return, a break, or after registration gets an unexpected
        /// reply.
        /// </summary>
        static void Main(string[] args)
        {
        StepStart:
            while (true)
            {
                // The presence of this file selects token validation over registration.
                string Savepathfile = System.AppDomain.CurrentDomain.BaseDirectory + "\\Token.txt";
                if (File.Exists(Savepathfile))
                {
                    //通过这种形式打开文件就没事 
                    StreamReader strFile = File.OpenText(Savepathfile);//读取文件 
                    string strContent = strFile.ReadToEnd();
                    strFile.Close();
                    // For example, "abc.def.ghi,12345678,5000" gives the token, APPID 12345678 and
                    // port 5000; missing fields keep the current values.
                    string[] saveStringArr = strContent.Split(',');

                    if (saveStringArr.Length > 1)
                    {
                        _SaveAPPID = Convert.ToInt32(saveStringArr[1].ToString());
                    }

                    if (saveStringArr.Length > 2)
                    {
                        _SavePort = Convert.ToInt32(saveStringArr[2].ToString());
                    }

                    Console.WriteLine("=================== 软件狗V2022 ===========");
                    Console.WriteLine("【  APPID 】" + _SaveAPPID.ToString() + "（仅供维护参考）");

                    Console.WriteLine("【配置端口】" + _SavePort.ToString() + "（可在Token.txt文件中修改）");


                   
                    Console.WriteLine("【电脑时间】" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.WriteLine("===========================================");
                    Console.WriteLine("【技术支持】   www.dogvendor.example ");
                    Console.WriteLine("===========================================");

                    ResultValue startres = new ResultValue();
                    // CheckToken sends only the saved token. APPID is still 0 here, so
                    // ConnectServer gives the request a random five-digit appid.
                    startres.msgTypes = MsgTypes.CheckToken;
                    startres.value = saveStringArr[0].ToString();

                    startres = ConnectServer(startres);
                    if (startres.msgTypes == MsgTypes.Errors)
                    {
                        // Errors replies carry the numeric ErrorTypes code as a decimal string in
                        // value.
                        Console.WriteLine("授权发生错误！错误内容：" + GetErrorsText((ErrorTypes)Convert.ToInt32(startres.value)));
                        Console.WriteLine("按d删除错误Token重新输入，按其他任意键退出...");
                        ConsoleKeyInfo input = Console.ReadKey(true);

                        // Deleting the file sends the next pass of the loop through registration.
                        if (ConsoleKey.D == input.Key)
                        {
                            File.Delete(Savepathfile);
                            continue;
                        }

                        else
                        {
                            return;
                        }
                    }

                    // Any other reply type is retried by restarting the outer loop and re-reading
                    // the file.
                    if (startres.msgTypes != MsgTypes.ReturnClientID)
                    {
                        Console.WriteLine("返回数据格式错误！");
                        Console.WriteLine("按其他任意键退出...");
                        Console.ReadKey(true);
                        continue;
                    }

                    // ReturnClientID value fields are: 0 APPID, 1 PW, 2 machine hash, 3 ClientID,
                    // 4 Qty, 5 URL.
                    string[] tempConValue = startres.value.Split(',');

                    // The field is non-empty, so GetMacAddress compares it against each Ethernet
                    // or wireless adapter's hash instead of filling it; an empty field would be
                    // overwritten and pass.
                    if (!GetMacAddress(ref tempConValue[2]))
                    {
                        Console.WriteLine("授权发生错误！错误内容：" + GetErrorsText(ErrorTypes.CPUIDIsBad));
                        Console.WriteLine("按d删除错误Token重新输入，按其他任意键退出...");
                        ConsoleKeyInfo input = Console.ReadKey(true);

                        if (ConsoleKey.D == input.Key)
                        {
                            File.Delete(Savepathfile);
                            continue;
                        }

                        else
                        {
                            // This break leaves the outer loop and ends Main.
                            break;
                        }
                    }

                    Token = saveStringArr[0].ToString();
                    // From here on APPID is nonzero, so later ConnectServer calls use it instead
                    // of a random id.
                    _SaveAPPID = APPID = Convert.ToInt32(tempConValue[0]);
                    PW = tempConValue[1];
                    ClientID = tempConValue[3];
                    Qty = tempConValue[4];
                    URL = tempConValue[5];



                    // Rewrites the file when the port field is missing or the APPID field has
                    // fewer than 8 characters, storing the server's APPID and the current port.
                    if (saveStringArr.Length < 3 || saveStringArr[1].Length < 8)
                    {
                        StreamWriter fileWriter = File.CreateText(Savepathfile);
                        fileWriter.Write(saveStringArr[0].ToString() + "," + _SaveAPPID.ToString() + "," + _SavePort.ToString());
                        fileWriter.Close();

                    }

                    // Binds on all IPv4 interfaces; a port that is already in use makes Bind
                    // throw.
                    ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    ReceiveSocket.Bind(new IPEndPoint(IPAddress.Any, _SavePort));
                    ReceiveSocket.Listen(20);


                    Console.WriteLine("【" + APPID.ToString() + "】授权连接服务器正常");
                    Console.WriteLine("【" + APPID.ToString() + "】当前软件狗版本：V2022");
                    Console.WriteLine("【" + APPID.ToString() + "】" + Qty);
                    // Handles one connection at a time: accept, one read, one reply, close. An
                    // exception only ends the current connection.
                    while (true)
                    {

                        Socket ReceiveSocketServer = null;
                        try
                        {
                            Console.WriteLine("【" + APPID.ToString() + "】等待客户端请求...");
                            ReceiveSocketServer = ReceiveSocket.Accept();
                            byte[] resultByte = new byte[1024];
                            // A single Receive of at most 1024 bytes is taken as the whole
                            // request.
                            ReceiveSocketServer.Receive(resultByte);
                            string resultStr = Encoding.ASCII.GetString(resultByte);
                            Console.WriteLine("【" + APPID.ToString() + "】收到请求数据...");
                            // Encrypted ValueIsToken requests are decrypted here, using their own
                            // appid.
                            ResultValue serverResultValue = ResultValueFromStr(resultStr);

                            // The request value is "userId,role,..."; only the first two fields
                            // are used.
                            tempConValue = serverResultValue.value.Split(',');
                            string vUserID = tempConValue[0];
                            string vRole = tempConValue[1];


                            // A request whose date is more than 10 minutes off the local clock, in
                            // either direction, gets TimeIsBad; a date 11 minutes behind gives 11
                            // > 10. The reply keeps the request's appid, so it is sent encrypted
                            // when that appid is nonzero.
                            if (Math.Abs((serverResultValue.date - DateTime.Now).TotalMinutes) > 10)
                            {
                                serverResultValue.msgTypes = MsgTypes.Errors;
                                serverResultValue.value = ((int)ErrorTypes.TimeIsBad).ToString();
                                serverResultValue.date = DateTime.Now;

                            }
                            else if (serverResultValue.msgTypes == MsgTypes.CheckRole)
                            {
                                // A fresh object replaces the request, so the server receives this
                                // agent's APPID and stored Token rather than the client's fields.
                                serverResultValue = new ResultValue();
                                serverResultValue.appid = APPID;
                                serverResultValue.msgTypes = MsgTypes.CheckRole;
                                serverResultValue.value = vUserID + "," + vRole + "," + Token;
                                serverResultValue = ConnectServer(serverResultValue);
                            }
                            else if (serverResultValue.msgTypes == MsgTypes.LoginOut)
                            {
                                serverResultValue = new ResultValue();
                                serverResultValue.appid = APPID;
                                serverResultValue.msgTypes = MsgTypes.LoginOut;
                                serverResultValue.value = vUserID + "," + vRole + "," + Token;
                                serverResultValue = ConnectServer(serverResultValue);
                            }

                            else
                            {
                                // Unknown message types get NoSet. Their appid stays 0, so this
                                // reply goes out as plain JSON.
                                serverResultValue = new ResultValue();
                                serverResultValue.msgTypes = MsgTypes.Errors;
                                serverResultValue.value = ((int)ErrorTypes.NoSet).ToString();
                            }


                            SendSocketMsg(serverResultValue, ReceiveSocketServer);

                            ReceiveSocketServer.Close();
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine("数据交互过程出现错误：" + ex.Message);
                            if (ReceiveSocketServer != null)
                            {
                                ReceiveSocketServer.Close();
                            }
                        }
                    }


                }
                else
                {
                    #region 注册步骤

                    // The registration loop repeats until the server answers with ReturnToken,
                    // then hands control to the port and menu prompts.
                    string strAPPID = string.Empty;
                    string tempPW = string.Empty;
                    while (true)
                    {
                        Console.WriteLine("请输入安装许可编号（APPID）：");
                        strAPPID = Console.ReadLine();
                        // Only the length is checked here; Convert.ToInt32 later expects the input
                        // to be digits.
                        if (strAPPID.Length != 8)
                        {
                            Console.WriteLine("输入不正确！请输入正确的8位数字！如有疑问请咨询技术支持人员！");
                            continue;
                        }

                        while (true)
                        {
                            Console.WriteLine("请输入安装密码（PW）：");
                            tempPW = Console.ReadLine();
                            if (tempPW.Length < 4)
                            {
                                Console.WriteLine("密码输入不正确！");
                                continue;
                            }

                            break;
                        }

                        // The server only ever receives the MD5 hex form of the password.
                        tempPW = MD5Encrypt32(tempPW);

                        //获取硬件信息
                        string strcpuid = string.Empty;
                        // An empty target makes GetMacAddress store the first adapter's hash. On
                        // failure strcpuid stays empty, and registration still goes ahead with it.
                        if (!GetMacAddress(ref strcpuid))
                        {
                            Console.WriteLine("获取不到正确的机器码！");
                        }

                        ResultValue resultValue = new ResultValue();
                        resultValue.msgTypes = MsgTypes.CheckUser;
                        // CheckUser value format is "APPID,passwordHash,machineHash".
                        resultValue.value = strAPPID + "," + tempPW + "," + strcpuid;
                        resultValue = ConnectServer(resultValue);
                        if (resultValue.msgTypes == MsgTypes.Errors)
                        {
                            Console.WriteLine("注册失败！错误代码：" + GetErrorsText((ErrorTypes)Convert.ToInt32(resultValue.value)));
                            Console.WriteLine("按任意键继续...");
                            Console.ReadKey(true);
                            continue;
                        }

                        // Only ReturnToken continues. Any other non-error type skips this block,
                        // and the break below ends Main.
                        if (resultValue.msgTypes == MsgTypes.ReturnToken)
                        {
                            _SaveAPPID = Convert.ToInt32(strAPPID);
                            Console.WriteLine("授权验证成功！");

                            string strPort = string.Empty;
                            while (true)
                            {
                                Console.WriteLine("请输入服务端口（默认为4588，不修改直接回车）：");
                                strPort = Console.ReadLine();
                                try
                                {
                                    // Blank input keeps the default 4588. Non-numeric input, or a
                                    // value outside 1000–9999 such as "80", throws into the catch,
                                    // which prompts again.
                                    if (strPort.Trim() == string.Empty)
                                    {
                                        _SavePort = 4588;
                                    }
                                    else
                                    {
                                        _SavePort = Convert.ToInt32(strPort.Trim());
                                        if (_SavePort < 1000 || _SavePort > 9999)
                                        {
                                            throw new Exception("端口只能设置在1000~9999之间。");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("输入的服务端口不正确！错误原因：" + ex.Message);
                                    continue;
                                }

                                break;
                            }

                            Console.WriteLine("服务端口为：" + _SavePort.ToString() + "，如需修改可在正常启动后，修改Token.txt文件并重启软件狗生效！");
                            
                            // The menu loops until key 1 or a successful key 2 restarts through
                            // StepStart.
                            while (true)
                            {
                                Console.WriteLine("请按数字选择下一步操作：");
                                Console.WriteLine("1、开始启动；");
                                Console.WriteLine("2、修改安装密码。");
                                ConsoleKeyInfo input = Console.ReadKey(true);
                                ConsoleKey keyInput = input.Key;

                                if (ConsoleKey.D1 == keyInput)
                                {
                                    //保存Token到文件中
                                    StreamWriter fileWriter = File.CreateText(Savepathfile);
                                    // resultValue.value here is the token from the ReturnToken
                                    // reply, so it is saved as field 0.
                                    fileWriter.Write(resultValue.value + "," + _SaveAPPID.ToString() + "," + _SavePort.ToString());
                                    fileWriter.Close();
                                    goto StepStart;
                                }

                                else if (ConsoleKey.D2 == keyInput)
                                {
                                    string tempNPW = string.Empty;
                                    string tempNPW2 = string.Empty;
                                    while (true)
                                    {
                                        Console.WriteLine("请输入新密码（至少4位长度的字母或者数字）：");
                                        tempNPW = Console.ReadLine();
                                        // Spaces are removed before the length check and the
                                        // comparison, so "ab cd" counts as 4 characters and
                                        // matches "abcd".
                                        if (tempNPW.Trim().Replace(" ", "").Length < 4)
                                        {
                                            Console.WriteLine("密码格式不正确！");
                                            continue;
                                        }

                                        Console.WriteLine("请重新输入一次新密码：");
                                        tempNPW2 = Console.ReadLine();
                                        if (tempNPW.Trim().Replace(" ", "") != tempNPW2.Trim().Replace(" ", ""))
                                        {
                                            Console.WriteLine("两次输入的密码不一致！");
                                            continue;
                                        }

                                        break;
                                    }

                                    resultValue.msgTypes = MsgTypes.ModifyPW;
                                    // ModifyPW value format is
                                    // "APPID,oldHash,machineHash,newHash".
                                    resultValue.value = strAPPID + "," + tempPW + "," + strcpuid + "," + MD5Encrypt32(tempNPW2);
                                    resultValue = ConnectServer(resultValue);
                                    if (resultValue.msgTypes == MsgTypes.ModifyPW)
                                    {
                                        Console.WriteLine("修改密码成功！按任意键重新登录...");
                                        Console.ReadKey(true);
                                        // No token is saved after a password change, so the
                                        // restart finds no file and registration begins again with
                                        // the new password.
                                        goto StepStart;
                                    }

                                    else if (resultValue.msgTypes == MsgTypes.Errors)
                                    {
                                        Console.WriteLine("修改密码失败！错误代码：" + GetErrorsText((ErrorTypes)Convert.ToInt32(resultValue.value)));
                                        Console.WriteLine("按任意键继续...");
                                        Console.ReadKey(true);
                                    }

                                    else
                                    {
                                        Console.WriteLine("未知返回数据，内容为：" + resultValue.value);
                                        Console.WriteLine("按任意键继续...");
                                        Console.ReadKey(true);
                                    }




                                }

                                else
                                {
                                    Console.WriteLine("输入错误！");
                                    continue;
                                }

                            }
                        }

                        // Reached only when CheckUser returns a type other than Errors or
                        // ReturnToken. It leaves registration, and the break after it ends Main.
                        break;


                    }

                    #endregion
                }
                break;
            }


        }

        /// <summary>
        /// Deserializes a local request. ValueIsToken wrappers are decrypted by DesEncrypt into the
        /// inner message; other requests are used as they are.
        /// </summary>
        private static ResultValue ResultValueFromStr(string strReceive)
        {
            ResultValue resultValue = JsonConvert.DeserializeObject<ResultValue>(strReceive);
            if (resultValue.msgTypes == MsgTypes.ValueIsToken)
            {
                resultValue = DesEncrypt.Decrypt(resultValue);
            }
            return resultValue;
        }

        /// <summary>
        /// Stamps the current date, logs the reply, and sends it as JSON. When appid is nonzero,
        /// value is replaced by the DES ciphertext of the whole object and the wrapper is marked
        /// ValueIsToken. Encrypt runs before msgTypes changes, so the inner copy keeps the real
        /// type.
        /// </summary>
        private static void SendSocketMsg(ResultValue resultValue, Socket socket)
        {
            resultValue.date = DateTime.Now;
            string outputStr = JsonConvert.SerializeObject(resultValue);


            string errorText = string.Empty;

            if (resultValue.msgTypes == MsgTypes.Errors)
            {
                // Errors replies hold their code as a decimal string, so it is parsed back here
                // for the log text.
                errorText = GetErrorsText((ErrorTypes)Convert.ToInt32(resultValue.value));
            }

            Console.WriteLine(DateTime.Now.ToLongTimeString() + " 回复客户端请求：" + GetDescFromMsgType(resultValue.msgTypes) + errorText);

            if (resultValue.appid != 0)
            {
                //对数据进行加密
                resultValue.value = DesEncrypt.Encrypt(resultValue);
                resultValue.msgTypes = MsgTypes.ValueIsToken;
                outputStr = JsonConvert.SerializeObject(resultValue);

            }

            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] msg = Encoding.ASCII.GetBytes(outputStr);
            socket.Send(msg);
        }

        /// <summary>
        /// Used for log labels only: ReturnRole, LoginOut and Errors have their own text, and all
        /// other types share one generic label.
        /// </summary>
        private static string GetDescFromMsgType(MsgTypes msgTypes)
        {
            switch (msgTypes)
            {
                case MsgTypes.ReturnRole:
                    return "验证授权";
                case MsgTypes.LoginOut:
                    return "注销授权";
                case MsgTypes.Errors:
                    return "授权失败";

                default:
                    return "其他数据";
            }

        }

        /// <summary>
        /// Newtonsoft writes enums as numbers by default, so these numeric values are what travel
        /// in the JSON. The gaps separate registration types, relay types and the error and wrapper
        /// types.
        /// </summary>
        enum MsgTypes
        {
            CheckUser = 0,
            CheckToken = 1,
            ReturnToken = 2,
            ModifyPW = 3,
            ReturnClientID = 4,


            CheckRole = 10,
            ReturnRole = 11,
            LoginOut = 12,


            Errors = 99,
            ValueIsToken = 100
        }

        enum RoleTypes
        {
            Y3_HT = 0,
            Y3_Web = 1,
            Y3_Agent = 2,
            Y3_OrderAgent = 3,
        }

        /// <summary>
        /// These codes travel as decimal strings in the value of Errors messages. NoSet is also
        /// used locally for communication failures and unknown request types.
        /// </summary>
        enum ErrorTypes
        {
            AppIDNotExist = 1,
            CPUIDIsBad = 2,
            OldPasswordIsBad = 3,
            TokenIsBad = 4,
            QtyIsMax = 5,
            TimeIsBad = 6,
            NoSet = 99,
        }

        /// <summary>
        /// The single message shape for both server and local traffic. Depending on msgTypes, value
        /// holds comma-separated fields, a JWT, or Base64 DES ciphertext.
        /// </summary>
        class ResultValue
        {
            public int appid;
            public MsgTypes msgTypes;
            public string value;
            public DateTime date;
        }

        private static string strList
        {
            get
            {
                return "0-启动；\n1、输入安装许可。";
            }
        }

        /// <summary>
        /// Numeric OS code mixed into the machine hash: 0 Linux, 1 Windows, 2 macOS, -1 anything
        /// else.
        /// </summary>
        private static int GetSystemtype
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return 0;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return 1;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return 2;
                }
                else
                {
                    return -1;
                }
            }
        }

        private static string GetHostName
        {
            get
            {
                return IPGlobalProperties.GetIPGlobalProperties().HostName;

            }
        }

        /// <summary>
        /// Builds a machine hash for each Ethernet or Wi-Fi adapter from the host name, OS code and
        /// MAC address. With an empty target it stores the first adapter's hash and returns true;
        /// otherwise it returns true if any adapter's hash equals the target.
        /// </summary>
        private static bool GetMacAddress(ref string strTaget)
        {

            string hostName = GetHostName;
            string systemType = string.Empty;
            string strMacAddress = string.Empty;
            systemType = GetSystemtype.ToString();


            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nis)
            {
                // Adapters are visited in the order the OS lists them, so the first matching one
                // decides what an empty target receives.
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || NetworkInterfaceType.Wireless80211 == ni.NetworkInterfaceType)
                {
                    PhysicalAddress pa = ni.GetPhysicalAddress();
                    strMacAddress = string.Join(":", (from z in pa.GetAddressBytes() select z.ToString("X2")).ToArray());

                    // For example, host "PC1" on Windows with MAC 00:1A:2B:3C:4D:5E hashes
                    // "PC1100:1A:2B:3C:4D:5E". Renaming the host or changing the adapter changes
                    // the result.
                    string strMD5 = MD5Encrypt32(hostName + systemType + strMacAddress);
                    if (strTaget == string.Empty)
                    {

                        strTaget = strMD5;
                        return true;
                    }

                    else
                    {
                        //比较
                        if (strTaget == strMD5)
                        {
                            return true;
                        }
                    }

                }

            }



            // Having no adapter of those types, or no matching hash, returns false and leaves a
            // non-empty target unchanged.
            return false;
        }


        /// <summary>
        /// Sends one request per new TCP connection to the token server and returns the decoded
        /// reply.
        /// </summary>
        private static ResultValue ConnectServer(ResultValue resultValue)
        {
            try
            {
                // Random.Next excludes its upper bound, so the fallback appid lies in 10000–99998.
                if (resultValue.appid == 0) resultValue.appid = APPID == 0 ? new Random().Next(10000, 99999) : APPID;

                string serverReceiveStr;

                Console.WriteLine("建立链接...");
                resultValue.date = DateTime.Now;

                // TOKEN_SERVER_HOST overrides the default host. An IP literal skips DNS; otherwise
                // the first resolved address is used.
                string SHost = Environment.GetEnvironmentVariable("TOKEN_SERVER_HOST") ?? "token.dogvendor.example";

                IPAddress SIP;

                if (!IPAddress.TryParse(SHost, out SIP))
                {
                    SIP = Dns.GetHostEntry(SHost).AddressList[0];
                }

                int SPort = 14587;

                // The ClientSocket field is replaced on every call.
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint SIPPoint = new IPEndPoint(SIP, SPort);
                ClientSocket.Connect(SIPPoint);
                Console.WriteLine("开始发送授权请求...");



                ResultValue serverResultValue = resultValue;

                // Anything not already wrapped is signed as a JWT with the appid-derived key and
                // sent inside a ValueIsToken wrapper. The wrapper carries the same appid in clear,
                // which the receiver needs to rebuild the key.
                if (resultValue.msgTypes != MsgTypes.ValueIsToken)
                {
                    string saveValue = ClientCreateToken(resultValue, resultValue.appid);
                    serverResultValue = new ResultValue() { msgTypes = MsgTypes.ValueIsToken, appid = resultValue.appid, value = saveValue, date = DateTime.Now };
                }


                serverReceiveStr = JsonConvert.SerializeObject(serverResultValue);

                byte[] output = Encoding.ASCII.GetBytes(serverReceiveStr);
                ClientSocket.Send(output);

                Console.WriteLine("请求发送成功。");
                byte[] serverReceiveBuf = new byte[1024];
                // One Receive of up to 1024 bytes is treated as the whole reply.
                ClientSocket.Receive(serverReceiveBuf);

                serverReceiveStr = Encoding.ASCII.GetString(serverReceiveBuf);

                Console.WriteLine("收到授权数据。");


                ClientSocket.Shutdown(SocketShutdown.Both);
                ClientSocket.Close();

                ResultValue input = JsonConvert.DeserializeObject<ResultValue>(serverReceiveStr);

                // Wrapped replies are verified and decoded with the key built from the reply's own
                // appid.
                if (input.msgTypes == MsgTypes.ValueIsToken)
                {
                    input = JsonConvert.DeserializeObject<ResultValue>(ClientTokenToStr(input.value, input.appid));
                }







                return input;

            }


            catch (Exception ex)
            {
                // Any exception, whether from DNS, connect, send, receive or JSON parsing, returns
                // the original request turned into an Errors reply with code NoSet, its appid
                // already filled.
                Console.WriteLine("通信出现未知错误！" + ex.Message);
                resultValue.msgTypes = MsgTypes.Errors;
                resultValue.value = ((int)ErrorTypes.NoSet).ToString();
                return resultValue;

            }



        }

        /// <summary>
        /// Produces an uppercase MD5 hex string without zero padding, so byte 0x0A becomes "A" and
        /// 0xFF becomes "FF"; the output is 16 to 32 characters long. Changing the format would
        /// change every hash, so machine and password hashes produced earlier would no longer
        /// match.
        /// </summary>
        private static string MD5Encrypt32(string password)
        {
            string A = password;
            string pwd = "";

            MD5 md5 = MD5.Create();//实例化一个md5对像  
                                   // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(A));
            for (int i = 0; i < s.Length; i++)
            {
                // 将得到的字符串使用十六进制类型格式。格式后的字符是小写的字母，如果使用大写（X）则格式后的字符是大写字符 ，如果要2位后面加x2
                pwd = pwd + s[i].ToString("X");//X大写，x小写

            }
            return pwd;
        }

        /// <summary>
        /// NoSet and any unlisted code fall through to the generic message.
        /// </summary>
        private static string GetErrorsText(ErrorTypes errorTypes)
        {
            switch (errorTypes)
            {
                case ErrorTypes.AppIDNotExist:
                    return "APPID不存在或者安装密码不正确！";

                case ErrorTypes.CPUIDIsBad:
                    return "机器码不正确！如果是重新安装请联系技术支持：www.dogvendor.example";
                case ErrorTypes.TokenIsBad:
                    return "授权文件错误，如果不是从别的机器复制过来的，请联系技术支持：www.dogvendor.example";
                case ErrorTypes.QtyIsMax:
                    return "超出授权最大数量";
                case ErrorTypes.TimeIsBad:
                    return "当前时间错误，请调整正确电脑时间";
                case ErrorTypes.OldPasswordIsBad:
                    return "原密码不正确，修改失败！如果是忘记密码请联系技术支持：www.dogvendor.example";


                default:
                    return "未知错误！请联系技术支持！www.dogvendor.example";
            }
        }

        /// <summary>
        /// Sets the library-wide serializer before each use, then signs the object as an HS256 JWT.
        /// The key is a fixed prefix followed by the appid digits.
        /// </summary>
        private static string ClientCreateToken(object str, int appid)
        {

            JwtCore.JsonWebToken.JsonSerializer = new DefaultJsonSerializer();
            return JsonWebToken.Encode(str, "JWT_SECRET_PLACEHOLDER" + appid.ToString(), JwtHashAlgorithm.HS256);
        }

        /// <summary>
        /// Verifies the signature (the third argument is true) and returns the payload JSON. Any
        /// failure, including a key built from the wrong appid, returns an empty string.
        /// </summary>
        private static string ClientTokenToStr(string strToken, int appid)
        {
            try
            {
                JwtCore.JsonWebToken.JsonSerializer = new DefaultJsonSerializer();
                var senderJsonStr = JsonWebToken.Decode(strToken, "JWT_SECRET_PLACEHOLDER" + appid.ToString(), true);

                return senderJsonStr.ToString();

            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Outgoing connection to the token server, recreated in each ConnectServer call.
        /// </summary>
        private static Socket ClientSocket;

        /// <summary>
        /// Listener created once after validation and kept for the rest of the process.
        /// </summary>
        private static Socket ReceiveSocket;
    }
}
