/*
 * Drives the main window's sale, report and reprint handlers and compares the pipe-separated
 * messages a connected Till receives. Each Till test calls a Do* method on the window's thread. It
 * then collects everything up to the "2|" response with UntilResponse. Other tests run a
 * psConnectCloudAPI of their own against FakeCloud to reach the polling, error-page and signature
 * paths. Tests share one window and run one at a time. So state a test depends on, such as the
 * sale a reprint repeats or the count since a Z report, is set up inside that test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalmeTro;
using SeldaVex;
using Xunit;

namespace CalmeTro.Tests
{
    /// <summary>
    /// The till's requests as the main window answers them; the work starts behind the licence
    /// check, as the window's handlers start it once a licence holds.
    /// </summary>
    public class TillTests
    {
        /// <summary>
        /// These prefixes pick the customer, merchant and report messages out of a run's messages.
        /// </summary>
        const string szCustomerHeader = "1|0101000000000000000000000000000000000000";
        const string szMerchantHeader = "1|0102000000000000000000000000000000000000";
        const string szReportHeader = "1|0203000000000000000000000000000000000000";

        /// <summary>
        /// The amount goes in the second field and nFlag in the last. The self-service tests pass
        /// 16 and the attended ones pass 0.
        /// </summary>
        static List<string> Sale(Till till, int nAmount, int nFlag)
        {
            // Invoke returns once DoSale does. The messages arrive over the socket, so
            // UntilResponse waits up to 30 s for each one.
            TestApp.OnUI(() => TestApp.Form.DoSale(new EFTSaleRequest("1|" + nAmount + "|0|1|0|1|1|0|6813|1234|GB|" + nFlag)));
            return till.UntilResponse();
        }

        static List<string> Report(Till till, EFTReportType type)
        {
            // The report type's numeric value goes in the third field.
            TestApp.OnUI(() => TestApp.Form.DoReport(new EFTReportRequest("2|-|" + (int)type + "|-|-|1|1|-|6813|1234|GB")));
            return till.UntilResponse();
        }

        [Fact]
        public void ASecondTillIsRefusedAndANonStandardMessageCloses()
        {
            using (Till first = new Till())
            {
                // This till is not disposed or waited on: the window closes it, and the test
                // checks the close code 1011.
                Till second = new Till(false);
                Assert.True(second.closed.Wait(10000));
                Assert.Equal(1011, second.nCloseCode);

                // "hello" has none of a request's pipe fields. The window closes that connection
                // with 1003, the WebSocket code for data it does not accept.
                first.Send("hello");
                Assert.True(first.closed.Wait(10000));
                Assert.Equal(1003, first.nCloseCode);
            }
        }

        [Fact]
        public void WithoutAValidLicenceTheTillGetsAnErrorAndNoSaleStarts()
        {
            using (Till till = new Till())
            {
                // This request comes over the socket, not through DoSale, so it meets the licence
                // check. With no valid licence, the only message is the error response, and no
                // transaction starts.
                till.Send("1|1000|0|1|0|1|1|0|6813|1234|GB|16");

                Assert.Equal(new[] { "2|2|0|0|0|0|Licence not valid" }, till.UntilResponse());
                Assert.False(TestApp.Form.api.IsBusy());
            }
        }

        [Fact]
        public void SelfServiceSaleSendsDisplayReceiptsAndTheAmount()
        {
            using (Till till = new Till())
            {
                List<string> aMsgs = Sale(till, 1234, 16);

                // The first three messages are status updates, numbered in order.
                Assert.Equal(new[] { "3|0|TRANSACTION_STARTED", "3|1|PRESENT_CARD", "3|2|PIN_ENTRY" }, aMsgs.Take(3));
                Assert.StartsWith(szCustomerHeader + "\nCUSTOMER COPY\r\n", aMsgs.Single(m => m.StartsWith(szCustomerHeader)));
                Assert.Contains("    ----------------    \r\nSUCCESSFUL\r\n", aMsgs.Single(m => m.StartsWith(szMerchantHeader)));
                // The response carries result 1 and the sale's amount 1234.
                Assert.Equal("2|1|1234|0|0|0|", aMsgs.Last());
            }
        }

        [Fact]
        public void ADeclinedSelfServiceSaleIsDeclinedWithItsDeclineBox()
        {
            using (Till till = new Till())
            {
                List<string> aMsgs = Sale(till, 1013, 16);

                // The customer receipt carries the spaced-out DECLINED box, and the response has
                // result 0 with the text "Declined".
                Assert.Contains("D E C L I N E D", aMsgs.Single(m => m.StartsWith(szCustomerHeader)));
                Assert.Equal("2|0|0|0|0|0|Declined", aMsgs.Last());
            }
        }

        [Fact]
        public void AttendedSaleSendsReceiptsAndTheAmount()
        {
            using (Till till = new Till())
            {
                List<string> aMsgs = Sale(till, 2500, 0);

                Assert.Single(aMsgs, m => m.StartsWith(szMerchantHeader));
                Assert.Single(aMsgs, m => m.StartsWith(szCustomerHeader));
                Assert.Equal("2|1|2500|0|0|0|", aMsgs.Last());
            }
        }

        [Fact]
        public void CancelDuringAnAttendedSaleDeclinesIt()
        {
            Form1 form = TestApp.Form;
            using (Till till = new Till())
            {
                TestApp.OnUI(() => form.DoSale(new EFTSaleRequest("1|900|0|1|0|1|1|0|6813|1234|GB|0")));
                // Cancel is clicked only once a transaction is running, so it cancels a sale in
                // progress. WaitFor gives up silently after 300 × 100 ms = 30 s.
                TestApp.WaitFor(() => form.api.bInTransaction);
                TestApp.OnUI(() => form.btnCancel.PerformClick());

                Assert.Equal("2|0|0|0|0|0|Cancelled", till.UntilResponse().Last());
            }
        }

        [Fact]
        public void ASignatureCheckIsAnsweredOnceBySetSignature()
        {
            psConnectCloudAPI api = TestApp.Api();
            Terminal terminal = api.GetTerminalStatus("22160002");
            TaskCompletionSource<TransactionResultArgs> result = new TaskCompletionSource<TransactionResultArgs>();
            int nAsked = 0;
            api.OnSignatureRequired += (sender, e) =>
            {
                // Only the first signature request is answered; later ones are counted and
                // ignored. So the result shows that one SetSignature call settles the check.
                // Interlocked keeps the count right if the event is raised on another thread.
                if (Interlocked.Increment(ref nAsked) == 1)
                {
                    api.SetSignature(true);
                }
            };
            // TrySetResult lets a repeated result event pass without throwing.
            api.OnTransactionResult += (sender, e) => result.TrySetResult((TransactionResultArgs)e);

            api.PostTransaction(new TransactionRequest() { transactionType = TransactionRequestType.SALE, amount = 20000, amountCashback = 0, currency = Currency.EUR }, terminal);

            Assert.True(result.Task.Wait(30000));
            Assert.Equal(VerificatonMethod.SIGNATURE, result.Task.Result.transactionResult.cardHolderVerificationMethod);
            Assert.Equal("2|1|20000|0|0|0|", Form1.ResultToResponse(result.Task.Result).ToPipeString());
        }

        [Fact]
        public void ASelfServiceSaleGoesOnPastAPollWithoutNotificationsAndRaisesEachReceiptOnce()
        {
            // Both the UNDEFINED poll and the final answer carry these receipt lines. A count of 2
            // therefore shows each receipt was raised once, though each was sent twice.
            const string szReceipts = "\"receiptLines\":{\"CUSTOMER\":[{\"type\":\"TEXT\",\"value\":\"C\"}],\"MERCHANT\":[{\"type\":\"TEXT\",\"value\":\"M\"}]}";
            psConnectCloudAPI api = TestApp.Api();
            int nReceipts = 0;
            api.WebSocketCustomerReceipt += (sender, e) => nReceipts++;
            api.WebSocketMerchantReceipt += (sender, e) => nReceipts++;
            // TrimEnd('}') drops Paid's closing brace, so the receipt lines go inside its object
            // before a new "}" closes it. The requests get Started, then the poll without
            // notifications, then Paid.
            using (FakeCloud cloud = new FakeCloud(FakeCloud.Started, "200 {\"transactionResult\":\"UNDEFINED\"," + szReceipts + "}", FakeCloud.Paid.TrimEnd('}') + "," + szReceipts + "}"))
            {
                TransactionResultArgs result = api.DoSelfServicePACTransactionAsync(FakeCloud.Sale(), cloud.terminal).Result;

                // The 100 is Sale's amount, taken from the final Paid answer.
                Assert.Equal("2|1|100|0|0|0|", Form1.ResultToResponse(result).ToPipeString());
                Assert.Equal(2, nReceipts);
                Assert.False(api.IsBusy());
            }
        }

        [Fact]
        public void ASelfServiceStartAnsweredWithAPageIsAnError()
        {
            psConnectCloudAPI api = TestApp.Api();
            // One answer only, so every request gets the 502 page.
            using (FakeCloud cloud = new FakeCloud("502 <html>Bad Gateway</html>"))
            {
                TransactionResultArgs result = api.DoSelfServicePACTransactionAsync(FakeCloud.Sale(), cloud.terminal).Result;

                // On the self-service path, the page body goes into the error text after "Not
                // valid json response: ".
                Assert.Equal("2|2|0|0|0|0|Not valid json response: <html>Bad Gateway</html>", Form1.ResultToResponse(result).ToPipeString());
                Assert.False(api.IsBusy());
            }
        }

        /// <summary>
        /// Runs one attended sale on a new api against the given answers. It waits up to 30 s for
        /// the result, then waits until the api leaves its transaction before the cloud is closed.
        /// </summary>
        static TransactionResultArgs Attended(params string[] aAnswers)
        {
            psConnectCloudAPI api = TestApp.Api();
            TaskCompletionSource<TransactionResultArgs> result = new TaskCompletionSource<TransactionResultArgs>();
            api.OnTransactionResult += (sender, e) => result.TrySetResult((TransactionResultArgs)e);
            using (FakeCloud cloud = new FakeCloud(aAnswers))
            {
                api.PostTransaction(FakeCloud.Sale(), cloud.terminal);
                Assert.True(result.Task.Wait(30000));
                TestApp.WaitFor(() => !api.bInTransaction);
            }
            return result.Task.Result;
        }

        [Fact]
        public void AnAttendedSaleGoesOnPastAPollWithNoNotificationsAndAStartAnsweredWithAPageIsAnError()
        {
            // The requests get Started, then a poll with an empty notifications list, then Paid,
            // which is repeated for any later poll.
            Assert.Equal("2|1|100|0|0|0|", Form1.ResultToResponse(Attended(FakeCloud.Started, "200 {\"transactionResult\":\"UNDEFINED\",\"notifications\":[]}", FakeCloud.Paid)).ToPipeString());

            // On the attended path, the error message names the 502 status instead of quoting the
            // page.
            Assert.Contains("(502)", Attended("502 <html>Bad Gateway</html>").error.ErrorMessage.Single());
        }

        [Fact]
        public void AnErrorResultIsAnErrorResponse()
        {
            // The error's title and message are joined by ": " after result 2 and four zero
            // fields.
            Assert.Equal("2|2|0|0|0|0|Busy: Terminal is Busy", Form1.ResultToResponse(TransactionResultArgs.ErrorResult("Busy", "Terminal is Busy")).ToPipeString());
        }

        [Fact]
        public void ReprintSendsTheReceiptsOfTheSaleBefore()
        {
            using (Till till = new Till())
            {
                List<string> aSale = Sale(till, 4321, 16);
                // The reprint comes straight after the sale, so it repeats that sale's receipts.
                TestApp.OnUI(() => TestApp.Form.DoReprint(new EFTReprintRequest("3|-|-|-|-|1|1|-|6813|1234|GB")));
                List<string> aReprint = till.UntilResponse();

                // Every "1|" message of the reprint matches the sale's, in the same order.
                Assert.Equal(aSale.Where(m => m.StartsWith("1|")), aReprint.Where(m => m.StartsWith("1|")));
                Assert.Equal("2|1|4321|0|0|0|", aReprint.Last());
            }
        }

        [Fact]
        public void AReportCountsTheSalesSinceTheLastZReport()
        {
            using (Till till = new Till())
            {
                // The Z report first resets the count. The X report after one 700 sale then reads
                // SALES 1 and TOTAL 7.00, the 700 shown as 7.00.
                Assert.Equal("2|1|0|0|0|0|", Report(till, EFTReportType.ZReport).Last());
                Sale(till, 700, 16);
                List<string> aMsgs = Report(till, EFTReportType.XReport);

                Assert.Equal(szReportHeader + "\nX_BALANCE 22160001\r\nSALES 1\r\nTOTAL 7.00\r\n", aMsgs[0]);
                Assert.Equal("2|1|0|0|0|0|", aMsgs.Last());
            }
        }

        [Fact]
        public void TerminalsReportHasALineForEachTerminalWithItsStatus()
        {
            using (Till till = new Till())
            {
                List<string> aMsgs = Report(till, EFTReportType.Terminals);

                // There is one line per account terminal, in the chooser's order and naming, and
                // the report and the response are the only messages.
                Assert.Equal(new[] { szReportHeader + "\nCounter(22160001) AVAILABLE\r\nBar(22160002) AVAILABLE\r\n", "2|1|0|0|0|0|" }, aMsgs);
            }
        }
    }
}
