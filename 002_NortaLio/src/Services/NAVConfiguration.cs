/*
 * Builds NAV Online Számla connection settings, which hold login credentials and a fixed
 * description of the calling software. CreateFromTechnicalUser copies its credentials from a
 * NavTechnicalUser. DimProdTechnicalUser fills every field from fixed literals. Both factories
 * write the same literals into the software fields. Every property starts as an empty string, so a
 * plain `new` instance has no null fields.
 */
using NortaLio.Models;

namespace NortaLio.Services
{
    /// <summary>
    /// NAV Online Számla kapcsolódási beállítások.
    /// </summary>
    public class NAVConfiguration
    {
        /// <summary>
        /// Copies five credential fields from the given user, with SigningKey landing in SignKey; a
        /// null technicalUser throws NullReferenceException at the first property read. The
        /// software fields repeat DimProdTechnicalUser's literals, so changing them means editing
        /// both factories.
        /// </summary>
        public static NAVConfiguration CreateFromTechnicalUser(NavTechnicalUser technicalUser)
        {
            return new NAVConfiguration
            {
                Login = technicalUser.Login,
                Password = technicalUser.Password,
                TaxNumber = technicalUser.TaxNumber,
                SignKey = technicalUser.SigningKey,
                ExchangeKey = technicalUser.ExchangeKey,
                SoftwareId = "YOUR_SOFTWARE_ID",
                SoftwareName = "Business Data Wizard",
                SoftwareOperation = "LOCAL_SOFTWARE",
                SoftwareMainVersion = "1.0",
                SoftwareDevName = "Example Software Kft.",
                SoftwareDevContact = "office@software-vendor.example",
                SoftwareDevCountryCode = "HU",
                SoftwareDevTaxNumber = "YOUR_DEV_TAX_NUMBER"
            };
        }

        /// <summary>
        /// Takes no input and reads nothing from outside; TaxNumber and SoftwareDevTaxNumber
        /// receive the same string literal.
        /// </summary>
        public static NAVConfiguration DimProdTechnicalUser()
        {
            return new NAVConfiguration
            {
                Login = "YOUR_LOGIN",
                Password = "YOUR_PASSWORD",
                TaxNumber = "YOUR_DEV_TAX_NUMBER",
                SignKey = "YOUR_SIGN_KEY",
                ExchangeKey = "YOUR_EXCHANGE_KEY",
                SoftwareId = "YOUR_SOFTWARE_ID",
                SoftwareName = "Business Data Wizard",
                SoftwareOperation = "LOCAL_SOFTWARE",
                SoftwareMainVersion = "1.0",
                SoftwareDevName = "Example Software Kft.",
                SoftwareDevContact = "office@software-vendor.example",
                SoftwareDevCountryCode = "HU",
                SoftwareDevTaxNumber = "YOUR_DEV_TAX_NUMBER"
            };
        }

        /// <summary>
        /// Public setters let any caller overwrite a value after a factory has built the object;
        /// nothing here checks what is set.
        /// </summary>
        public string Login { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public string SignKey { get; set; } = string.Empty;
        public string ExchangeKey { get; set; } = string.Empty;
        public string SoftwareId { get; set; } = string.Empty;
        public string SoftwareName { get; set; } = string.Empty;
        public string SoftwareOperation { get; set; } = string.Empty;
        public string SoftwareMainVersion { get; set; } = string.Empty;
        public string SoftwareDevName { get; set; } = string.Empty;
        public string SoftwareDevContact { get; set; } = string.Empty;
        public string SoftwareDevCountryCode { get; set; } = string.Empty;
        public string SoftwareDevTaxNumber { get; set; } = string.Empty;
    }
}
