/*
 * Password ratings in rising order, from Empty up to Strong.
 */
namespace QuadCrypt.Desktop.Security;

public enum PasswordStrength
{
    Empty,
    TooShort,
    Weak,
    Good,
    Strong
}
