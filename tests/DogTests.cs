/*
 * Runs the built program end to end under xUnit: each test starts processes through Start, which
 * wraps each one in a Running that collects its output, then alternates WaitFor on expected text
 * with Type for keystrokes. Running merges stdout and stderr into one buffer, and WaitFor searches
 * it only forward from the previous match, so a test must wait for texts in the order they are
 * printed. The constructor and Dispose delete Token.txt, so no test sees a token left by another,
 * and Dispose kills every process the test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Y3_Token_Dog.Tests
{
    // Runs the built program as its users do, in a terminal (a pseudo-terminal through script),
    // against the authorisation server's stand-in from stubs/TokenServer, typing each answer once its prompt shows.
    public class DogTests : IDisposable
    {
        const string AppIdPrompt = "请输入安装许可编号（APPID）：";
        const string PasswordPrompt = "请输入安装密码（PW）：";
        static readonly string Folder = AppContext.BaseDirectory;
        static readonly string TokenFile = Folder + "\\Token.txt";
        readonly List<Running> started = new List<Running>();

        public DogTests()
        {
            // File.Delete does nothing when the file is absent, so a clean folder is fine here.
            File.Delete(TokenFile);
        }

        public void Dispose()
        {
            foreach (Running running in started)
            {
                // Stop kills the whole process tree, which matters for script, whose child is the
                // dotnet process running the program.
                running.Stop();
            }
            File.Delete(TokenFile);
        }

        [Fact]
        public void RegistrationChecksItsInputAndSendsCheckUser()
        {
            Running server = StartServer();
            Running dog = StartDog();
            dog.WaitFor(AppIdPrompt);
            dog.Type("123\r");
            dog.WaitFor("输入不正确！请输入正确的8位数字！");
            dog.WaitFor(AppIdPrompt);
            dog.Type("12345678\r");
            dog.WaitFor(PasswordPrompt);
            dog.Type("ab\r");
            dog.WaitFor("密码输入不正确！");
            dog.WaitFor(PasswordPrompt);
            dog.Type("abcd\r");

            string request = server.WaitFor("request: ");
            Assert.Matches(new Regex("\"msgTypes\":0,\"value\":\"12345678,E2FC714C4727EE9395F324CD2E7F331F,[0-9A-F]+\""), request);
            dog.WaitFor("注册失败！错误代码：APPID不存在或者安装密码不正确！");
        }

        [Fact]
        public void StartFromTokenFileSendsCheckTokenAndDDeletesTheFile()
        {
            // The file holds token, APPID and port separated by commas, as the next waits show:
            // the program displays 12345678 and 4600, then sends abc as the value.
            File.WriteAllText(TokenFile, "abc,12345678,4600");
            Running server = StartServer();
            Running dog = StartDog();
            dog.WaitFor("【  APPID 】12345678");
            dog.WaitFor("【配置端口】4600");

            Assert.Contains("\"msgTypes\":1,\"value\":\"abc\"", server.WaitFor("request: "));
            dog.WaitFor("授权发生错误！错误内容：授权文件错误");
            dog.WaitFor("按d删除错误Token重新输入");
            // A single key with no Enter, as the prompt asks for one key press.
            dog.Type("d");
            dog.WaitFor(AppIdPrompt);
            Assert.False(File.Exists(TokenFile));
        }

        [Fact]
        public void RegistrationWithNoServerReportsUnknownError()
        {
            // No server is started, so nothing listens on the port and the program must take its
            // communication error path.
            Running dog = StartDog();
            dog.WaitFor(AppIdPrompt);
            dog.Type("12345678\r");
            dog.WaitFor(PasswordPrompt);
            dog.Type("abcd\r");
            dog.WaitFor("通信出现未知错误！");
            dog.WaitFor("注册失败！错误代码：未知错误！请联系技术支持！");
        }

        Running StartServer()
        {
            Running server = Start("dotnet", "TokenServer.dll");
            // Waiting for this line ensures the port is open before the program connects.
            server.WaitFor("listening");
            return server;
        }

        Running StartDog()
        {
            // script gives the program a pseudo-terminal: -q drops its banner, -e passes on the
            // child's exit code, -f flushes output as it comes, -c names the command, and
            // /dev/null discards the typescript.
            return Start("script", "-qefc \"dotnet Y3_Token_Dog.dll\" /dev/null");
        }

        Running Start(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.Environment["TOKEN_SERVER_HOST"] = "127.0.0.1";
            var running = new Running(Process.Start(info));
            started.Add(running);
            return running;
        }

        class Running
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();
            int seen;

            public Running(Process process)
            {
                this.process = process;
                // The callbacks run on other threads, hence the lock; at end of stream e.Data is
                // null and adds an empty line.
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // Waits for the text after what was already waited for, and returns the rest of its line.
            public string WaitFor(string text)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(30))
                {
                    lock (output)
                    {
                        string all = output.ToString();
                        // Example: with buffer "x request: {..}\n" and seen 0, at is 2 and the
                        // result is "request: {..}"; seen then moves to that newline, so later
                        // searches skip it.
                        int at = all.IndexOf(text, seen, StringComparison.Ordinal);
                        int end = at < 0 ? -1 : all.IndexOf('\n', at);
                        // A match counts only once its line has ended, so partial output is never
                        // returned.
                        if (end >= 0)
                        {
                            seen = end;
                            return all.Substring(at, end - at);
                        }
                    }
                    // Polls every 50 ms for up to 30 seconds.
                    Thread.Sleep(50);
                }
                // The message carries all output so far, to show what was printed instead.
                lock (output) throw new TimeoutException("no \"" + text + "\" in:\n" + output);
            }

            public void Type(string keys)
            {
                // "\r" is what a terminal sends for Enter; Flush pushes the keys out at once.
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
            }

            public void Stop()
            {
                process.Kill(true);
                // Waits at most ten seconds for the killed process to exit.
                process.WaitForExit(10000);
            }
        }
    }
}
