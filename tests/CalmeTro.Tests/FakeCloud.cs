using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using CalmeTro;

namespace CalmeTro.Tests
{
    /// <summary>
    /// A terminal's location on 127.0.0.1, for answers the stand-in's cloud never gives: each request
    /// gets the next of the answers ("code body") the cloud was made with, the last one again once
    /// they run out.
    /// </summary>
    class FakeCloud : IDisposable
    {
        public const string Url = "http://127.0.0.1:18282/pac/terminals/1";
        /// <summary>
        /// The location points under Url, so a client that follows it comes back to this same
        /// listener.
        /// </summary>
        public const string Started = "201 {\"requestId\":\"1\",\"location\":\"" + Url + "/transactions/1\"}";
        public const string Paid = "200 {\"notifications\":[\"TRANSACTION_FINISHED\"],\"transactionResult\":\"SUCCESSFUL\",\"amountBase\":100}";
        public readonly Terminal terminal = new Terminal() { tid = "1", location = Url };
        readonly HttpListener listener = new HttpListener();
        readonly Queue<string> answers;

        public FakeCloud(params string[] aAnswers)
        {
            answers = new Queue<string>(aAnswers);
            // The prefix is the root of Url's host and port, so it covers Url and every path under
            // it.
            listener.Prefixes.Add("http://127.0.0.1:18282/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // An answer is dequeued only while more than one remains, so the last one
                    // answers every later request. With ("A", "B", "C"), the requests get A, B, C,
                    // C and so on. At least one answer is needed.
                    string szAnswer = answers.Count > 1 ? answers.Dequeue() : answers.Peek();
                    // The status is the text before the first space and the body is all after it.
                    // For example, "502 <html>Bad Gateway</html>" gives status 502 with that page
                    // as the body.
                    int nSpace = szAnswer.IndexOf(' ');
                    byte[] aBody = Encoding.UTF8.GetBytes(szAnswer.Substring(nSpace + 1));
                    context.Response.StatusCode = int.Parse(szAnswer.Substring(0, nSpace));
                    context.Response.OutputStream.Write(aBody, 0, aBody.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public static TransactionRequest Sale()
        {
            return new TransactionRequest() { transactionType = TransactionRequestType.SALE, amount = 100, currency = Currency.GBP };
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
