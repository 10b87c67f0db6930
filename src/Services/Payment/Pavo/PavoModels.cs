/*
 * Data types exchanged with the PAVO payment layer: an operation result, payment lines, the
 * receipt request and invoice customer details. PavoCustomerParty is the only type with logic. Its
 * Validate checks the fields and partly normalises them per customer type. Its ToRequestObject
 * turns them into a dictionary whose keys and empty-versus-null choices depend on that same type.
 * IsDigits, NormalizeIban and IsTrIban are public static, so other code can reuse the same checks.
 */
using System;
using System.Collections.Generic;

namespace IxveRo.Services.Payment.Pavo;

public sealed class PavoOperationResult
{
    public bool Success { get; set; }
    public bool Definitive { get; set; }
    public string Message { get; set; } = string.Empty;
    public int HttpStatus { get; set; }
    public int? ErrorCode { get; set; }
    public string ErrorKind { get; set; } = string.Empty;
    public bool HasError { get; set; }
    public bool Reachable { get; set; }
    public bool RecoveryRequired { get; set; }
    public int? ResponseSequence { get; set; }
    public PavoPairingState PairingState { get; set; }

    public string SaleNumber { get; set; } = string.Empty;
    public string OrderNo { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public string LastTransactionDate { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public decimal? RemainingAmount { get; set; }
    public decimal? PaidAmount { get; set; }
    public bool? IsSuspendedSale { get; set; }
    public string DeviceFingerprint { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string RawBody { get; set; } = string.Empty;
    public bool IsLiveConnected { get; set; }
    public int? LastKnownSequence { get; set; }

    public List<PavoMediatorItem> Mediators { get; set; } = new();

    /// <summary>
    /// Both factories mark the result Definitive; Fail defaults ErrorKind to "client" and
    /// HttpStatus to 0.
    /// </summary>
    public static PavoOperationResult Fail(string message, string errorKind = "client", int httpStatus = 0)
        => new()
        {
            Success = false,
            Definitive = true,
            Message = message,
            ErrorKind = errorKind,
            HttpStatus = httpStatus
        };

    public static PavoOperationResult Ok(string message)
        => new() { Success = true, Definitive = true, Message = message };
}

/// <summary>
/// Ödeme bilgisi satırı.
/// </summary>
public sealed class PavoPaymentItem
{
    public string PaymentType { get; set; } = "Cash";
    public decimal Amount { get; set; }
    public string? MediatorId { get; set; }
}

/// <summary>
/// Fiş/Fatura gönderimi için iç DTO.
/// </summary>
public sealed class PavoReceiptRequest
{
    public string OrderNo { get; set; } = string.Empty;
    /// <summary>İstemci tarafından üretilen benzersiz istek kimliği.</summary>
    public string FiscalRequestId { get; set; } = string.Empty;
    /// <summary>Ödeme tipi (Nakit/Kredi Kartı/Yemek Kartı/Parçalı).</summary>
    public string PaymentMethod { get; set; } = "Nakit";
    /// <summary>
    /// The split amounts sit beside TotalAmount and are not compared with it here. In the manual
    /// test builder they add up to it, e.g. 4.00 cash + 6.00 card = 10.00.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal MealAmount { get; set; }
    public bool CheckCardApproval { get; set; }
    public List<PavoReceiptLine> Items { get; set; } = new();
    public PavoCustomerParty? CustomerParty { get; set; }
}

/// <summary>
/// Fatura müşteri bilgisi. CustomerType:
///   1       = bireysel
///   2       = firma
///   3       = kurum
/// </summary>
public sealed class PavoCustomerParty
{
    /// <summary>
    /// A new instance starts as an individual customer, so it is validated with the 11-digit rules.
    /// </summary>
    public int CustomerType { get; set; } = TypeIndividual;
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string TaxOfficeCode { get; set; } = string.Empty;
    public string TaxNumber { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string EMail { get; set; } = string.Empty;
    public string Country { get; set; } = "Türkiye";
    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string Neighborhood { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string ExpenditureTaxNumber { get; set; } = string.Empty;
    public string PayeeFinancialAccount { get; set; } = string.Empty;

    public const int TypeIndividual = 1;
    public const int TypeCorporate = 2;
    public const int TypePublic = 3;

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. Checks run in a fixed
    /// order, so each call reports only one problem. Individuals need an 11-digit TaxNumber plus a
    /// first name and a family name; corporate and public parties need a 10-digit TaxNumber and a
    /// company name.
    /// </summary>
    public string? Validate()
    {
        if (CustomerType != TypeIndividual && CustomerType != TypeCorporate && CustomerType != TypePublic)
            return "Müşteri tipi seçiniz.";

        if (CustomerType == TypeIndividual)
        {
            if (!IsDigits(TaxNumber, 11))
                return "T.C. Kimlik Numarası 11 haneli rakam olmalıdır.";
            if (string.IsNullOrWhiteSpace(FirstName))
                return "Ad zorunludur.";
            if (string.IsNullOrWhiteSpace(FamilyName))
                return "Soyad zorunludur.";
        }
        else
        {
            if (!IsDigits(TaxNumber, 10))
                return "Vergi Kimlik Numarası 10 haneli rakam olmalıdır.";
            if (string.IsNullOrWhiteSpace(CompanyName))
                return CustomerType == TypePublic ? "Kurum ünvanı zorunludur." : "Firma ünvanı zorunludur.";
        }

        if (CustomerType == TypePublic)
        {
            if (!IsDigits(ExpenditureTaxNumber, 10))
                return "Harcama Birimi VKN 10 haneli rakam olmalıdır.";
            // For public bodies the normalised IBAN is written back into PayeeFinancialAccount. A
            // call that passes, or fails only on e-mail, therefore leaves the compact upper-case
            // form stored.
            var iban = NormalizeIban(PayeeFinancialAccount);
            if (!IsTrIban(iban))
                return "IBAN TR ile başlamalı ve 26 karakter olmalıdır.";
            PayeeFinancialAccount = iban;
        }

        // An empty e-mail is allowed; otherwise an '@' must appear after the first character, so
        // both "@x" and "abc" are rejected.
        if (!string.IsNullOrWhiteSpace(EMail) && EMail.IndexOf('@') < 1)
            return "E-posta adresi geçersiz.";

        return null;
    }

    /// <summary>
    /// Builds the party object per type. Individuals get empty strings for missing text, corporate
    /// parties send null for optional fields, and only public bodies add ExpenditureTaxNumber and
    /// PayeeFinancialAccount. It reads the fields as they are and does not call Validate.
    /// </summary>
    public Dictionary<string, object?> ToRequestObject()
    {
        var party = new Dictionary<string, object?>
        {
            ["CustomerType"] = CustomerType
        };

        if (CustomerType == TypeIndividual)
        {
            party["FirstName"] = TextOrEmpty(FirstName);
            party["MiddleName"] = TextOrEmpty(MiddleName);
            party["FamilyName"] = TextOrEmpty(FamilyName);
            party["CompanyName"] = "";
            party["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
            // TaxNumber is passed untrimmed, unlike the trimmed text fields.
            party["TaxNumber"] = TaxNumber ?? "";
            party["Phone"] = TextOrEmpty(Phone);
            party["EMail"] = TextOrEmpty(EMail);
            party["Country"] = TextOrEmpty(Country);
            party["City"] = TextOrEmpty(City);
            party["District"] = TextOrEmpty(District);
            party["Neighborhood"] = TextOrEmpty(Neighborhood);
            party["Address"] = TextOrEmpty(Address);
        }
        else if (CustomerType == TypeCorporate)
        {
            // FirstName is always sent empty for companies, even if one is set; CompanyName
            // carries the name.
            party["FirstName"] = "";
            party["MiddleName"] = NullIfEmpty(MiddleName);
            party["FamilyName"] = NullIfEmpty(FamilyName);
            party["CompanyName"] = TextOrEmpty(CompanyName);
            party["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
            party["TaxNumber"] = TaxNumber ?? "";
            party["Phone"] = NullIfEmpty(Phone);
            party["EMail"] = NullIfEmpty(EMail);
            party["Country"] = TextOrEmpty(Country);
            party["City"] = TextOrEmpty(City);
            party["District"] = TextOrEmpty(District);
            party["Neighborhood"] = NullIfEmpty(Neighborhood);
            party["Address"] = NullIfEmpty(Address);
        }
        else
        {
            party["FirstName"] = "";
            party["MiddleName"] = TextOrEmpty(MiddleName);
            party["FamilyName"] = TextOrEmpty(FamilyName);
            party["CompanyName"] = TextOrEmpty(CompanyName);
            party["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
            party["TaxNumber"] = TaxNumber ?? "";
            party["Phone"] = NullIfEmpty(Phone);
            party["EMail"] = NullIfEmpty(EMail);
            party["Country"] = TextOrEmpty(Country);
            party["City"] = TextOrEmpty(City);
            party["District"] = TextOrEmpty(District);
            party["Neighborhood"] = TextOrEmpty(Neighborhood);
            party["Address"] = TextOrEmpty(Address);
            party["ExpenditureTaxNumber"] = ExpenditureTaxNumber ?? "";
            party["PayeeFinancialAccount"] = PayeeFinancialAccount ?? "";
        }

        return party;
    }

    /// <summary>
    /// Only ASCII '0' to '9' count, so other Unicode digits fail; null, empty and wrong-length
    /// values return false.
    /// </summary>
    public static bool IsDigits(string? value, int length)
    {
        if (string.IsNullOrEmpty(value) || value.Length != length) return false;
        for (var i = 0; i < value.Length; i++)
            if (value[i] < '0' || value[i] > '9') return false;
        return true;
    }

    public static string NormalizeIban(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Removes every whitespace run and upper-cases the rest, e.g. "tr12 0006" becomes
        // "TR120006".
        return System.Text.RegularExpressions.Regex.Replace(value, @"\s+", "").ToUpperInvariant();
    }

    /// <summary>
    /// Accepts exactly 26 characters: upper-case "TR" followed by 24 ASCII digits. Lower-case or
    /// spaced input fails, so run NormalizeIban first.
    /// </summary>
    public static bool IsTrIban(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length != 26) return false;
        if (!value.StartsWith("TR", StringComparison.Ordinal)) return false;
        for (var i = 2; i < value.Length; i++)
            if (value[i] < '0' || value[i] > '9') return false;
        return true;
    }

    /// <summary>
    /// TextOrEmpty trims and maps null to an empty string; NullIfEmpty maps null or whitespace-only
    /// text to null and trims anything else.
    /// </summary>
    private static string TextOrEmpty(string? v) => v?.Trim() ?? string.Empty;
    private static object? NullIfEmpty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
