/*
 * Finds a signing certificate for a tax code in the Windows certificate stores and checks it
 * before use. GetCertificate searches CurrentUser, then LocalMachine, through GetCertificates and
 * lets the user pick one in a dialog. IsValid then confirms the pick carries the requested tax
 * code, and the chain is checked with online revocation, followed by the expiry date. Each failure
 * is raised as an exception whose message is a code: NO_CERT, CERT_CANCEL, CERT_NOTMATCH, CERT_CRL
 * or CERT_EXPIRED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using com.evtaro.einvoice.core;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class Token
    {
        /// <summary>
        /// Keeps certificates valid now whose subject contains the tax code. If none match and the
        /// code has a hyphen, it retries without hyphens, so "1234567890-001" searches as
        /// "1234567890001". If there is still no match, it returns every currently valid
        /// certificate so the user can pick one anyway.
        /// </summary>
        private static X509Certificate2Collection GetCertificates(this X509Certificate2Collection collection, string taxCode)
        {
            var certs = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .Find(X509FindType.FindBySubjectName, taxCode, false);
            if (certs.Count <= 0 && taxCode.Contains("-"))
            {
                certs = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .Find(X509FindType.FindBySubjectName, taxCode.Replace("-", ""), false);
            }
            if (certs.Count <= 0)
            {
                certs = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            }

            return certs;
        }

        public static Signature GetCertificate(string taxCode)
        {
            string taxInput = taxCode?.Trim();
            // A code containing this fixed value is cut to exactly it for the store search, so
            // "0101300842-999" searches as "0101300842". IsValid still receives the untrimmed
            // original.
            if (taxInput?.Contains("0101300842") == true) taxInput = "0101300842";
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            // Opens the existing store read-only; no store is created.
            store.Open(OpenFlags.OpenExistingOnly);
            var certs = GetCertificates(store.Certificates, taxInput);

            // LocalMachine is searched only when CurrentUser has no currently valid certificate at
            // all, because of the fallback in GetCertificates.
            if (certs.Count <= 0)
            {
                using var store2 = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store2.Open(OpenFlags.OpenExistingOnly);
                certs = GetCertificates(store2.Certificates, taxInput);
                if (certs.Count <= 0)
                {
                    throw new Exception("NO_CERT");
                }
            }

            // Blocks on a selection dialog. An empty result means the user closed it without
            // choosing.
            var collection = X509Certificate2UI.SelectFromCollection(certs, "Danh sách chữ ký số", "Chọn chữ ký số để thực hiện ký hóa đơn", X509SelectionFlag.SingleSelection);

            if (collection.Count <= 0)
            {
                throw new Exception("CERT_CANCEL");
            }

            X509Certificate2 cert_return = null;

            foreach (var cert in collection)
            {
                // Checks against the original taxCode, not the trimmed or shortened taxInput.
                if (cert.IsValid(taxCode))
                {
                    cert_return = cert;
                    break;
                }
            }

            if (cert_return == null)
            {
                throw new Exception("CERT_NOTMATCH");
            }

            var expirationDate = DateTime.Parse(cert_return.GetExpirationDateString());
            var currentDate = DateTime.Now;

            var chain = new X509Chain();
            // Revocation is checked online for every element of the chain, waiting at most one
            // second for each URL fetch.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromMilliseconds(1000);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            if (!chain.Build(cert_return))
            {
                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                {
                    // Missing intermediates, an untrusted root and unavailable revocation data are
                    // tolerated. Any other status, such as Revoked or NotTimeValid, fails with
                    // CERT_CRL.
                    if (chainStatus.Status != X509ChainStatusFlags.PartialChain
                        && chainStatus.Status != X509ChainStatusFlags.UntrustedRoot
                        && chainStatus.Status != X509ChainStatusFlags.OfflineRevocation
                        && chainStatus.Status != X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        Logger.Infor("CERT_CRL " + taxCode + " Status: " + chainStatus.Status.ToString() + " StatusInformation: " + chainStatus.StatusInformation);
                        throw new Exception("CERT_CRL");
                    }
                }
            }

            if (expirationDate < currentDate)
            {
                throw new Exception("CERT_EXPIRED");
            }

            Signature signature = new Signature();

            signature.Certificate = cert_return;
            signature.Error = SignatureError.Ok;

            return signature;
        }

        /// <summary>
        /// Takes each run of 10 digits from the subject, with an optional hyphen and optional 3
        /// more digits. A subject holding "1234567890-001" yields that string, and it matches a
        /// request for "1234567890001" because hyphens are removed on both sides.
        /// </summary>
        private static bool IsValid(this X509Certificate2 cert, string taxCode)
        {
            // If the request and any subject code both appear in this fixed list, they count as
            // matching even when they differ.
            string[] testTaxCodes = { "0101300111", "0101300222", "0101300333", "0101300444", "0101300842-999", "0301472278" };
            List<string> taxcodes = Regex.Matches(cert.Subject, @"\d{10}-{0,1}(\d{3}){0,1}")
                         .Select(match => match.Value)
                         .ToList();
            // A subject with no such number, or an empty request code, is a mismatch and is logged
            // as an error.
            if (taxcodes == null || taxcodes.Count == 0)
            {
                Logger.Error(new Exception("Empty token taxcode"));
                return false;
            }

            if (string.IsNullOrEmpty(taxCode))
            {
                Logger.Error(new Exception("Empty request taxcode"));
                return false;
            }

            Logger.Infor("Request taxcode: " + taxCode);
            string taxCodeCompare;
            foreach (var taxCodeItem in taxcodes)
            {
                if (testTaxCodes.Contains(taxCode) && testTaxCodes.Contains(taxCodeItem))
                {
                    Logger.Infor("Taxcode Test");
                    return true;
                }
            }
            taxCodeCompare = taxCode.Replace("-", "");

            foreach (var taxCodeItem in taxcodes)
            {
                if (string.Equals(taxCodeItem.Replace("-", ""), taxCodeCompare))
                {
                    return true;
                }
            }

            return false;
        }

        
    }
}
