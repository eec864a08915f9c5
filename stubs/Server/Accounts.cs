// Stand-in for the game's account service (not the real one): accounts and bearer tokens kept in memory.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

sealed class Accounts
{
    sealed record Account(string Name, byte[] Salt, byte[] Hash);

    readonly Dictionary<string, Account> _accounts = new();   // keyed by the lower-case name
    readonly Dictionary<string, string> _tokens = new();      // token -> lower-case name

    static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

    /// <summary>Returns why the account cannot be made, or null once it is made.</summary>
    public string? Register(string name, string password)
    {
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_]{3,20}$")) return "Names are 3 to 20 letters, digits or underscores.";
        if (password.Length is < 8 or > 128) return "Passwords are 8 to 128 characters.";
        var salt = RandomNumberGenerator.GetBytes(16);
        lock (this)
            return _accounts.TryAdd(name.ToLowerInvariant(), new Account(name, salt, Hash(password, salt)))
                ? null : "That name is already taken.";
    }

    /// <summary>Returns a new token and the registered name, or null for an unknown name or a wrong password.</summary>
    public (string Token, string Name)? Login(string name, string password)
    {
        Account? account;
        lock (this) _accounts.TryGetValue(name.ToLowerInvariant(), out account);
        if (account == null || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt))) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (this) _tokens[token] = name.ToLowerInvariant();
        return (token, account.Name);
    }

    /// <summary>The account name of a valid token, else null.</summary>
    public string? NameOf(string token)
    {
        lock (this) return _tokens.TryGetValue(token, out var key) ? _accounts[key].Name : null;
    }

    public bool Logout(string token)
    {
        lock (this) return _tokens.Remove(token);
    }
}
