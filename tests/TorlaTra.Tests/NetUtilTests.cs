/*
 * Checks NetUtil's form POST helper against a one-shot local HttpListener and against a port
 * nobody listens on. Also checks its reader for semicolon-separated key=value answers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using J3Main.Modules;
using Xunit;

namespace TorlaTra.Tests
{
    public class NetUtilTests
    {
        static int FreePort()
        {
            // Port 0 lets the OS pick a free port; stopping the listener frees it for the test's
            // own use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task PostedFormComesBackWhole()
        {
            string url = "http://localhost:" + FreePort() + "/echo/";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers exactly one request, echoing its method, content type and body, so the
                // assertion sees what was actually sent.
                Task server = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.ContentType + " " + body);
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                });

                // The non-ASCII value must survive UTF-8 encoding of both the request and the
                // response.
                string result = NetUtil.GetWebPostResult(url, "id=사용자&pw=1", Encoding.UTF8, Encoding.UTF8);

                Assert.Equal("POST application/x-www-form-urlencoded id=사용자&pw=1", result);
                // Awaiting the server task surfaces any exception thrown on the server side.
                await server;
            }
        }

        [Fact]
        public void ClosedPortGivesEmpty()
        {
            // Nothing listens on the freed port, and the helper is expected to return an empty
            // string rather than throw.
            Assert.Equal(string.Empty, NetUtil.GetWebPostResult("http://localhost:" + FreePort() + "/", "a=1", Encoding.UTF8, Encoding.UTF8));
        }

        [Fact]
        public void WebResultParseDataReadsOneValue()
        {
            string answer = ";result=OK;name=홍길동;empty=;";

            Assert.Equal("OK", NetUtil.WebResultParseData(answer, "result"));
            Assert.Equal("홍길동", NetUtil.WebResultParseData(answer, "name"));
            // A missing key and an empty value both give an empty string and cannot be told apart.
            Assert.Equal(string.Empty, NetUtil.WebResultParseData(answer, "missing"));
            Assert.Equal(string.Empty, NetUtil.WebResultParseData(answer, "empty"));
        }
    }
}
