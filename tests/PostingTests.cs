/*
 * Drives HttpPoster and SynchronousRetryPoster against a local HttpListener that plays back
 * scripted replies, and checks PostInfoBuilder's refusals. Each posting test starts its own Server
 * on a free loopback port and sends a built post through the poster under test. It then compares
 * the PostResult status and info with the scripted reply, and reads Server.Bodies to count
 * attempts and see what arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using BralaNor.RaldaNix.Utilities.Posting;
using NorraTix;
using Xunit;

namespace NorraTix.Tests
{
    public class PostingTests
    {
        private const string SuccessReply = "<FormPostResponse><Status>Success</Status></FormPostResponse>";
        private const string RejectedReply = "<FormPostResponse><Status>Form rejected</Status></FormPostResponse>";

        /// <summary>
        /// An HttpListener on 127.0.0.1 that answers request n with replies[n], the last reply
        /// repeating, and keeps each body it receives.
        /// </summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Each reply is a status code, a content type and a body, in that order.
            /// </summary>
            private readonly Tuple<int, string, string>[] _replies;
            public readonly List<string> Bodies = new List<string>();
            /// <summary>
            /// Field initialisers run before the constructor body, so Address is already set when
            /// the constructor adds it as a prefix.
            /// </summary>
            public readonly string Address = FreeAddress();

            public Server(params Tuple<int, string, string>[] pReplies)
            {
                _replies = pReplies;
                _listener.Prefixes.Add(Address);
                _listener.Start();
                // A background thread, so a server that is left running never keeps the test
                // process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives; Dispose closes the listener,
                        // which makes it throw and ends the loop through the catch.
                        HttpListenerContext context = _listener.GetContext();
                        lock (Bodies)
                            Bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                        // Bodies.Count is already 1 for the first request, so request n gets
                        // replies[n-1] until the list runs out; for example, with three replies
                        // the fourth request gets the third one.
                        Tuple<int, string, string> reply = _replies[Math.Min(Bodies.Count, _replies.Length) - 1];
                        byte[] body = Encoding.UTF8.GetBytes(reply.Item3);
                        context.Response.StatusCode = reply.Item1;
                        context.Response.ContentType = reply.Item2;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        // Closing the response sends it to the client; without this step the
                        // poster would keep waiting for a reply.
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener was closed
            }

            public void Dispose() { _listener.Close(); }
        }

        private static string FreeAddress()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static Tuple<int, string, string> Reply(string pContentType, string pBody)
        {
            return Tuple.Create(200, pContentType, pBody);
        }

        /// <summary>
        /// A destination type that HttpPoster cannot cast to IHttpPostDestination, used for the
        /// InvalidDestination case.
        /// </summary>
        private class OtherDestination : IPostDestination { }

        private static IPostInfo MakePost()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><Order><Item>bolt</Item></Order>");
            return new PostInfoBuilder { Name = "orders.xml", Tag = "Order", Data = doc }.MakePostInfo();
        }

        private static PostResult Send(IPoster pPoster, string pAddress)
        {
            return pPoster.SendPost(new HttpPostDestination(new Uri(pAddress)), MakePost(), CLog.DoNothingLog);
        }

        [Fact]
        public void BuilderRefusesMissingPartsAndCopiesTheDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Order/>");
            // Name, Tag and Data are each left out in turn, and any one of them missing makes
            // MakePostInfo throw.
            Assert.Throws<InvalidOperationException>(() => new PostInfoBuilder { Tag = "Order", Data = doc }.MakePostInfo());
            Assert.Throws<InvalidOperationException>(() => new PostInfoBuilder { Name = "n", Data = doc }.MakePostInfo());
            Assert.Throws<InvalidOperationException>(() => new PostInfoBuilder { Name = "n", Tag = "Order" }.MakePostInfo());

            PostInfoBuilder builder = new PostInfoBuilder { Name = "n", Tag = "Order", Data = doc };
            IPostInfo post = builder.MakePostInfo();
            // Editing the source document after MakePostInfo must not change the post, so the post
            // keeps its own copy.
            doc.DocumentElement.SetAttribute("changed", "yes");
            Assert.Equal("<Order />", post.Data.OuterXml);
        }

        [Fact]
        public void SuccessReplyGivesSuccessAndTheDocumentArrives()
        {
            using (Server server = new Server(Reply("application/xml", SuccessReply)))
            {
                PostResult result = Send(new HttpPoster(), server.Address);
                Assert.Equal(PostStatus.Success, result.Status);
                string body = Assert.Single(server.Bodies);
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", body);
                Assert.Contains("<Item>bolt</Item>", body);
            }
        }

        [Fact]
        public void OtherStatusGivesServerErrorWithItsText()
        {
            using (Server server = new Server(Reply("application/xml", RejectedReply)))
            {
                PostResult result = Send(new HttpPoster(), server.Address);
                Assert.Equal(PostStatus.ServerError, result.Status);
                Assert.Equal("Form rejected", result.Info);
            }
        }

        [Theory]
        [InlineData("text/plain", SuccessReply)]
        [InlineData("application/xml", "not xml <")]
        [InlineData("application/xml", "<FormPostResponse><Other>Success</Other></FormPostResponse>")]
        public void UnexpectedRepliesGiveUnexpectedServerReturn(string pContentType, string pBody)
        {
            // A wrong content type, XML that can't be parsed, and XML without a Status element all
            // give UnexpectedServerReturn.
            using (Server server = new Server(Reply(pContentType, pBody)))
                Assert.Equal(PostStatus.UnexpectedServerReturn, Send(new HttpPoster(), server.Address).Status);
        }

        [Fact]
        public void RepliesAreSavedUnderNumberedNames()
        {
            DirectoryInfo saveDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            using (Server server = new Server(Reply("application/xml", SuccessReply)))
            {
                HttpPoster poster = new HttpPoster { ResponseSaveDirectory = saveDir };
                Send(poster, server.Address);
                Send(poster, server.Address);
            }
            // A saved name is today's date, "orders" from the post name, and a counter that starts
            // at 0 and rises with each save.
            string stem = DateTime.Today.ToString("yyyyMMdd") + "_orders_";
            Assert.Equal(new[] { stem + "0", stem + "1" }, saveDir.GetFiles().Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(SuccessReply, File.ReadAllText(Path.Combine(saveDir.FullName, stem + "0")));
        }

        [Fact]
        public void InvalidAndUnreachableDestinations()
        {
            HttpPoster poster = new HttpPoster();
            // A destination of another type and a file: URI both give InvalidDestination; a port
            // with nothing listening gives TransportError.
            Assert.Equal(PostStatus.InvalidDestination, poster.SendPost(new OtherDestination(), MakePost(), CLog.DoNothingLog).Status);
            Assert.Equal(PostStatus.InvalidDestination, Send(poster, "file:///tmp/orders.xml").Status);
            Assert.Equal(PostStatus.TransportError, Send(poster, FreeAddress()).Status);
        }

        [Fact]
        public void RetryPosterRetriesTransportErrorsOnly()
        {
            // Two 503 replies come before success, so all three attempts are needed; the second
            // block shows that a rejected form (ServerError) is not retried, and only one body
            // arrives.
            Tuple<int, string, string> unavailable = Tuple.Create(503, "text/plain", "busy");
            using (Server server = new Server(unavailable, unavailable, Reply("application/xml", SuccessReply)))
            {
                PostResult result = Send(new SynchronousRetryPoster(new HttpPoster(), 3, TimeSpan.Zero), server.Address);
                Assert.Equal(PostStatus.Success, result.Status);
                Assert.Equal(3, server.Bodies.Count);
            }
            using (Server server = new Server(Reply("application/xml", RejectedReply)))
            {
                PostResult result = Send(new SynchronousRetryPoster(new HttpPoster(), 3, TimeSpan.Zero), server.Address);
                Assert.Equal(PostStatus.ServerError, result.Status);
                Assert.Single(server.Bodies);
            }
        }

        [Fact]
        public void RetryPosterRefusesNegativeDelayAndNoAttempts()
        {
            // A negative delay or zero attempts is refused at construction.
            Assert.Throws<InvalidOperationException>(() => new SynchronousRetryPoster(new HttpPoster(), 3, TimeSpan.FromSeconds(-1)));
            Assert.Throws<InvalidOperationException>(() => new SynchronousRetryPoster(new HttpPoster(), 0, TimeSpan.Zero));
        }
    }
}
