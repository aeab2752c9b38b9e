using System.Linq;
using CalmeTro;
using Newtonsoft.Json;
using Xunit;

namespace CalmeTro.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void ReadsNamesInAnyCaseAndUnknownNamesAsUndefined()
        {
            // RETINA and SOMETHING_NEW are no member names, so they must read as UNDEFINED instead
            // of failing; names in lower or mixed case still map to their members.
            Transaction transaction = JsonConvert.DeserializeObject<Transaction>(
                "{\"transactionResult\":\"successful\",\"currency\":\"Eur\",\"cardHolderVerificationMethod\":\"RETINA\",\"notifications\":[\"pin_entry\",\"SOMETHING_NEW\"]}");

            Assert.Equal(TransactionResult.SUCCESSFUL, transaction.transactionResult);
            Assert.Equal(Currency.EUR, transaction.currency);
            Assert.Equal(VerificatonMethod.UNDEFINED, transaction.cardHolderVerificationMethod);
            Assert.Equal(new[] { Notifications.PIN_ENTRY, Notifications.UNDEFINED }, transaction.notifications.ToArray());
        }

        [Fact]
        public void WritesNames()
        {
            // Ignoring nulls leaves only the three fields set here, with enums written as their
            // names.
            string szJson = JsonConvert.SerializeObject(
                new TransactionRequest() { transactionType = TransactionRequestType.SALE, amount = 250, currency = Currency.GBP },
                new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

            Assert.Equal("{\"transactionType\":\"SALE\",\"amount\":250,\"currency\":\"GBP\"}", szJson);
        }
    }
}
