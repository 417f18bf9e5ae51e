using System.Text.RegularExpressions;

namespace SecManager.Core.Licensing;

/// <summary>
/// Código de licença do SecManager: 15 dígitos, com ou sem hífens.
///   DDDD-DDDD-DDDD-MMM
///   · DDDD-DDDD-DDDD = 12 dígitos iniciais (não podem ser todos zero)
///   · MMM  = Standard = soma dos 12 dígitos ; Premium = soma + 500
/// Anti-contrafação simples: impede inventar ou alterar códigos por tentativa,
/// mas NÃO impede copiar um código válido (não há servidor/serial assinado).
/// </summary>
public static class LicenseCode
{
    public static LicenseCheck Validate(string? input)
    {
        // Every rejection reports Edition.Free.
        var invalid = new LicenseCheck(false, Edition.Free);
        if (string.IsNullOrWhiteSpace(input)) return invalid;

        // aceita só dígitos, traço e espaço
        if (input.Any(c => !char.IsDigit(c) && c != '-' && c != ' ')) return invalid;
        string digits = new(input.Where(char.IsDigit).ToArray());
        if (digits.Length != 15) return invalid;
        // Once any hyphen appears, the exact 4-4-4-3 grouping is required. Unhyphenated input may
        // have spaces anywhere.
        if (input.Contains('-') && !Regex.IsMatch(input.Trim(), @"^\d{4}-\d{4}-\d{4}-\d{3}$"))
            return invalid;

        // os 12 dígitos iniciais não podem ser todos zero
        if (digits[..12].All(c => c == '0')) return invalid;

        // Max sum is 9×12 = 108, so a valid marker is 1–108 for Pro or 501–608 for Business.
        // Example: 1234-5678-9012 sums to 48, giving 048 or 548.
        int sum = digits[..12].Sum(c => c - '0');
        int marcador = int.Parse(digits[12..]);

        if (marcador == sum) return new LicenseCheck(true, Edition.Pro);
        if (marcador == sum + 500) return new LicenseCheck(true, Edition.Business);
        return invalid;
    }

    /// <summary>Formata para DDDD-DDDD-DDDD-MMM (se tiver 15 dígitos).</summary>
    public static string Normalize(string input)
    {
        string d = new(input.Where(char.IsDigit).ToArray());
        // Input without exactly 15 digits comes back only trimmed.
        if (d.Length != 15) return input.Trim();
        return $"{d[..4]}-{d[4..8]}-{d[8..12]}-{d[12..]}";
    }

    /// <summary>Mostra código mascarado (só os 4 primeiros caracteres) para não vazar em logs.</summary>
    public static string Mask(string code) =>
        code.Length < 4 ? "****" : code[..4] + "-****-****-***";
}
