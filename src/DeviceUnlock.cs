/*
 * Keeps a stable device identifier through caller-supplied read and write delegates, and offers an
 * unlock call that always fails as unavailable.
 */
namespace BranoNex;

public static class DeviceIdentity
{
    public static string GetOrCreate(Func<string?> read, Action<string> write)
    {
        var existing = read();
        // A stored value is kept only if it is "phone-" followed by 32 hex digits; anything else,
        // including null, is replaced and written back.
        if (
            existing is not null &&
            existing.StartsWith("phone-", StringComparison.Ordinal) &&
            Guid.TryParseExact(existing[6..], "N", out _)
        )
            return existing;
        var next = "phone-" + Guid.NewGuid().ToString("N");
        write(next);
        return next;
    }
}

public readonly record struct DeviceUnlockResult(
    bool Success,
    bool Available,
    string? Message);

public static class DeviceLock
{
    public static Task<DeviceUnlockResult> UnlockAsync() =>
        Task.FromResult(new DeviceUnlockResult(
            false,
            false,
            "Use your IxvoVik username and password to unlock this app."));
}
