// Replacement for the Easy_Password_Validator package, which NuGet does not serve here: only the
// members StringHelper.IsValidPassword calls. Each rule that fails adds one message.
using Easy_Password_Validator.Models;

namespace Easy_Password_Validator
{
    public class PasswordValidatorService
    {
        /// <summary>Entropy, in bits, under which a password is too easy to guess.</summary>
        public const double MinimumEntropyBits = 50;

        private readonly PasswordRequirements _requirements;

        public PasswordValidatorService(PasswordRequirements requirements)
        {
            _requirements = requirements;
        }

        /// <summary>The messages of the last TestAndScore call.</summary>
        public IList<string> FailureMessages { get; private set; } = new List<string>();

        public bool TestAndScore(string password)
        {
            password ??= string.Empty;
            var messages = new List<string>();
            if (password.Length < _requirements.MinLength)
                messages.Add($"La password deve avere almeno {_requirements.MinLength} caratteri.");
            if (_requirements.RequireDigit && !password.Any(char.IsAsciiDigit))
                messages.Add("La password deve contenere almeno una cifra.");
            if (_requirements.RequireLowercase && !password.Any(char.IsAsciiLetterLower))
                messages.Add("La password deve contenere almeno una lettera minuscola.");
            if (_requirements.RequireUppercase && !password.Any(char.IsAsciiLetterUpper))
                messages.Add("La password deve contenere almeno una lettera maiuscola.");
            if (_requirements.UseEntropy && Entropy(password) < MinimumEntropyBits)
                messages.Add($"La password è troppo prevedibile (entropia sotto {MinimumEntropyBits} bit).");

            FailureMessages = messages;
            return messages.Count == 0;
        }

        /// <summary>Length times log2 of the size of the character classes the password uses.</summary>
        private static double Entropy(string password)
        {
            var poolSize = 0;
            if (password.Any(char.IsAsciiLetterLower)) poolSize += 26;
            if (password.Any(char.IsAsciiLetterUpper)) poolSize += 26;
            if (password.Any(char.IsAsciiDigit)) poolSize += 10;
            if (password.Any(o => !char.IsAsciiLetterOrDigit(o))) poolSize += 33;
            return poolSize == 0 ? 0 : password.Length * Math.Log2(poolSize);
        }
    }
}

namespace Easy_Password_Validator.Models
{
    public class PasswordRequirements
    {
        public int MinLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public bool UseEntropy { get; set; }
    }
}
