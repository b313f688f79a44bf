namespace QuadCrypt.Desktop.Security;

public static class PasswordStrengthEvaluator
{
    public const int MinimumLength = 8;

    /// <summary>
    /// Length and the kinds of characters used (lower case, upper case, digits, others) each widen
    /// the space a guesser has to search, so each adds to the score.
    /// </summary>
    public static PasswordStrength Evaluate(string password)
    {
        if (password.Length == 0) return PasswordStrength.Empty;
        if (password.Length < MinimumLength) return PasswordStrength.TooShort;

        var kinds = new[]
        {
            password.Any(char.IsLower),
            password.Any(char.IsUpper),
            password.Any(char.IsDigit),
            password.Any(c => !char.IsLower(c) && !char.IsUpper(c) && !char.IsDigit(c))
        }.Count(used => used);
        var score = kinds + (password.Length >= 12 ? 1 : 0) + (password.Length >= 16 ? 1 : 0);
        return score >= 5 ? PasswordStrength.Strong : score >= 3 ? PasswordStrength.Good : PasswordStrength.Weak;
    }
}
