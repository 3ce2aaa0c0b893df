/*
 * Holds one technical user's login data, keys and tax number as plain strings, with optional
 * creation and update times; Environment starts as "TEST" unless set.
 */
using System;

namespace NortaLio.Models;

public class NavTechnicalUser
{
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SigningKey { get; set; } = string.Empty;
    public string ExchangeKey { get; set; } = string.Empty;
    public string TaxNumber { get; set; } = string.Empty;
    public string Environment { get; set; } = "TEST"; // TEST vagy PROD
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
