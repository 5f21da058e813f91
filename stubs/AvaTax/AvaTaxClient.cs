/*
 * Replacement for the tax service and its client: AvaTaxClient answers in-process, with no network
 * call. Accounts and tax rates come from the JSON file named by the appSettings entry
 * "AvaTaxDataPath" (default avatax-data.json beside the application); transactions are kept in
 * memory by company and code for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Avalara.AvaTax.RestClient
{
    public class AvaTaxClient
    {
        private static readonly Dictionary<string, TransactionModel> Transactions = new Dictionary<string, TransactionModel>();
        private static readonly Lazy<TaxData> Data = new Lazy<TaxData>(() => JsonConvert.DeserializeObject<TaxData>(File.ReadAllText(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["AvaTaxDataPath"] ?? "avatax-data.json"))));

        private int _accountId;
        private string _licenseKey;

        /// <summary>
        /// All four arguments are ignored in this stub; the library's client uses the environment
        /// to choose between the sandbox and production service.
        /// </summary>
        public AvaTaxClient(string appName, string appVersion, string machineName, AvaTaxEnvironment environment) { }

        public AvaTaxClient WithSecurity(int accountId, string licenseKey)
        {
            _accountId = accountId;
            _licenseKey = licenseKey;
            return this;
        }

        public Task<PingResultModel> PingAsync()
        {
            var account = FindAccount();
            // The version is fixed at "1.0.0" here, whereas the library reports the version the
            // service returns.
            return Task.FromResult(new PingResultModel
            {
                version = "1.0.0",
                authenticated = account != null,
                authenticationType = account != null ? AuthenticationTypeId.AccountIdLicenseKey : AuthenticationTypeId.None,
                authenticatedUserName = account?.name,
                authenticatedAccountId = account?.accountId
            });
        }

        /// <summary>
        /// Each line is taxed at the rate of its tax code where the data file names one, else at the
        /// rate of its ship-to region (the line's address, else the document's).
        /// </summary>
        public Task<TransactionModel> CreateOrAdjustTransactionAsync(string include, CreateOrAdjustTransactionModel model)
        {
            var document = model.createTransactionModel;
            CheckCompany(document.companyCode);
            var transaction = new TransactionModel
            {
                code = document.code,
                companyCode = document.companyCode,
                type = document.type,
                status = document.commit == true ? DocumentStatus.Committed : DocumentStatus.Saved,
                currencyCode = document.currencyCode,
                lines = document.lines.Select(line => new TransactionLineModel
                {
                    lineNumber = line.number,
                    itemCode = line.itemCode,
                    taxCode = line.taxCode,
                    lineAmount = line.amount,
                    tax = Math.Round((line.amount ?? 0) * GetRate(line, line.addresses?.shipTo ?? document.addresses?.shipTo), 2)
                }).ToList()
            };
            Total(transaction);
            lock (Transactions)
            {
                Transactions[Key(document.companyCode, document.code)] = transaction;
            }
            return Task.FromResult(transaction);
        }

        /// <summary>
        /// The void reason in model and the include argument are ignored here; the library sends
        /// both to the service.
        /// </summary>
        public Task<TransactionModel> VoidTransactionAsync(string companyCode, string transactionCode, DocumentType? documentType, string include, VoidTransactionModel model)
        {
            var transaction = FindTransaction(companyCode, transactionCode, documentType);
            transaction.status = DocumentStatus.Cancelled;
            return Task.FromResult(transaction);
        }

        /// <summary>
        /// renumber is ignored here, so the remaining lines keep their numbers.
        /// </summary>
        public Task<TransactionModel> DeleteLinesAsync(string include, RemoveTransactionLineModel model)
        {
            var transaction = FindTransaction(model.companyCode, model.transactionCode, model.documentType);
            transaction.lines.RemoveAll(x => model.lines.Contains(x.lineNumber));
            Total(transaction);
            return Task.FromResult(transaction);
        }

        /// <summary>
        /// The library sends the address to the service for lookup. This stub only checks that a
        /// city or postal code is given, then trims and re-cases the fields, so any such address
        /// resolves.
        /// </summary>
        public Task<AddressResolutionModel> ResolveAddressAsync(string line1, string line2, string line3, string city, string region, string postalCode, string country, TextCase? textCase)
        {
            FindAccountOrThrow();
            if (string.IsNullOrWhiteSpace(city) && string.IsNullOrWhiteSpace(postalCode))
                throw Error("AddressIncomplete", "An address needs a city or a postal code.");

            var mixed = textCase == TextCase.Mixed;
            string Text(string value) => string.IsNullOrWhiteSpace(value) ? null
                : mixed ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Trim().ToLowerInvariant()) : value.Trim().ToUpperInvariant();
            return Task.FromResult(new AddressResolutionModel
            {
                address = new AddressLocationInfo
                {
                    line1 = Text(line1),
                    line2 = Text(line2),
                    line3 = Text(line3),
                    city = Text(city),
                    region = region?.Trim().ToUpperInvariant(),
                    postalCode = postalCode?.Trim().ToUpperInvariant(),
                    country = country?.Trim().ToUpperInvariant()
                }
            });
        }

        private static decimal GetRate(LineItemModel line, AddressLocationInfo shipTo)
        {
            if (line.taxCode != null && Data.Value.taxCodeRates.TryGetValue(line.taxCode, out var codeRate))
                return codeRate;
            if (shipTo?.country == null)
                throw Error("MissingAddress", $"Line {line.number} has no ship-to address.");
            var country = shipTo.country.ToUpperInvariant();
            return Data.Value.rates.TryGetValue(country + "-" + shipTo.region?.ToUpperInvariant(), out var rate)
                || Data.Value.rates.TryGetValue(country, out rate) ? rate : 0;
        }

        private static void Total(TransactionModel transaction)
        {
            transaction.totalAmount = transaction.lines.Sum(x => x.lineAmount ?? 0);
            transaction.totalTax = transaction.lines.Sum(x => x.tax ?? 0);
        }

        private TransactionModel FindTransaction(string companyCode, string code, DocumentType? documentType)
        {
            CheckCompany(companyCode);
            lock (Transactions)
            {
                if (Transactions.TryGetValue(Key(companyCode, code), out var transaction) && (documentType == null || transaction.type == documentType))
                    return transaction;
            }
            throw Error("EntityNotFoundError", $"Transaction '{code}' of company '{companyCode}' was not found.");
        }

        private void CheckCompany(string companyCode)
        {
            if (!FindAccountOrThrow().companies.Contains(companyCode ?? ""))
                throw Error("CompanyNotFoundError", $"Company '{companyCode}' was not found.");
        }

        private Account FindAccountOrThrow() => FindAccount() ?? throw Error("AuthenticationException", "The account id or licence key is not valid.");

        private Account FindAccount() => Data.Value.accounts.FirstOrDefault(x => x.accountId == _accountId && x.licenseKey == _licenseKey);

        private static string Key(string companyCode, string code) => companyCode + "|" + code;

        private static AvaTaxError Error(string code, string message) => new AvaTaxError(new ErrorResult { code = code, message = message });

        private class Account
        {
            public int accountId { get; set; }
            public string licenseKey { get; set; }
            public string name { get; set; }
            public List<string> companies { get; set; }
        }

        private class TaxData
        {
            public List<Account> accounts { get; set; }
            public Dictionary<string, decimal> rates { get; set; }
            public Dictionary<string, decimal> taxCodeRates { get; set; }
        }
    }
}
