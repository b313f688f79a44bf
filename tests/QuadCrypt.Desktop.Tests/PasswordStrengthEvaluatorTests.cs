/*
 * Checks each rating band of the strength evaluator with sample passwords.
 */
using QuadCrypt.Desktop.Security;

namespace QuadCrypt.Desktop.Tests;

public class PasswordStrengthEvaluatorTests
{
    [Fact]
    public void Evaluate_RatesByLengthAndKindsOfCharacters()
    {
        Assert.Equal(PasswordStrength.Empty, PasswordStrengthEvaluator.Evaluate(""));
        Assert.Equal(PasswordStrength.TooShort, PasswordStrengthEvaluator.Evaluate("Ab1!xyz"));
        Assert.Equal(PasswordStrength.Weak, PasswordStrengthEvaluator.Evaluate("abcdefgh"));
        // Three kinds of character at 8 characters score 3, the lowest Good.
        Assert.Equal(PasswordStrength.Good, PasswordStrengthEvaluator.Evaluate("Abcdefg1"));
        // One kind plus two points for 16 characters also scores 3.
        Assert.Equal(PasswordStrength.Good, PasswordStrengthEvaluator.Evaluate("abcdefghijklmnop"));
        // Four kinds plus one point for 12 characters score 5, Strong.
        Assert.Equal(PasswordStrength.Strong, PasswordStrengthEvaluator.Evaluate("Abcdefgh1!xy"));
    }
}
