/*
 * String extensions for SHA-256 hashing, data-URI decoding, e-mail and password validation, and
 * splitting or searching text.
 */
using System.Net.Mail;

using Easy_Password_Validator;
using Easy_Password_Validator.Models;

namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class StringHelper
{
    /// <summary>
    /// Hashes the UTF-8 bytes, so StreamHelper.Hash over the same UTF-8 text gives the same
    /// 64-character hex string.
    /// </summary>
    public static string Hash(this string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Decodes the second non-empty comma-separated part as Base64, so
    /// "data:image/png;base64,&lt;data&gt;" decodes &lt;data&gt;. The header is not checked.
    /// </summary>
    public static MemoryStream DataUriToStream(this string from) => new(Convert.FromBase64String(from.Split(",", StringSplitOptions.RemoveEmptyEntries)[1]));

    public static bool IsValidEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        try
        {
            var _mailAddress = new MailAddress(email);
            return _mailAddress.Address == email;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsValidPassword(this string password, out IList<string> failureMessages, PasswordRequirements? requirements = null)
    {
        // The default rules require at least 8 characters with a digit, a lowercase letter and an
        // uppercase letter, plus the library's entropy check.
        requirements ??= new PasswordRequirements
        {
            MinLength = 8,
            RequireDigit = true,
            RequireLowercase = true,
            RequireUppercase = true,
            UseEntropy = true
        };
        var _service = new PasswordValidatorService(requirements);
        var _result = _service.TestAndScore(password);
        failureMessages = _service.FailureMessages;
        return _result;
    }

    public static string? LastSegment(this string? input, params char[] splitBy) => input?.Split(splitBy, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
    /// <summary>
    /// For example, "a/b/c" with count 2 and '/' gives ["b","c"], and if there are fewer segments
    /// than count, all of them are returned.
    /// </summary>
    public static string[]? LastSegments(this string? input, int count, params char[] splitBy) => input?.Split(splitBy, StringSplitOptions.RemoveEmptyEntries).Reverse().Take(count).Reverse().ToArray();
    public static bool ContainsOneOf(this string? input, StringComparison options, params string[] of)
    {
        if (string.IsNullOrEmpty(input))
            return false;
        foreach (var _item in of)
        {
            if (input.Contains(_item, options))
                return true;
        }
        return false;
    }
}
