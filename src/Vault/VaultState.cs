/*
 * Lifecycle states a vault can be in: new, locked or unlocked.
 */
namespace QuadCrypt.Desktop.Vault;

public enum VaultState
{
    New,
    Locked,
    Unlocked
}
