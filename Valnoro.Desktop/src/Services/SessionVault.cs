namespace Valnoro.Desktop.Services;

/// <summary>The laboratory's refresh token and chosen branch, kept between starts.</summary>
public static class SessionVault
{
    private const string FileName = "session.bin";

    private sealed record Entry(string RefreshToken, int BranchId);

    /// <summary>Without a branch id, the branch saved before is kept.</summary>
    public static void Save(int laboratoryId, string refreshToken, int? branchId = null)
    {
        var branch = branchId ?? Load(laboratoryId)?.BranchId ?? 0;
        LabVaultFile.Write(laboratoryId, FileName, new Entry(refreshToken, branch));
    }

    public static (string RefreshToken, int BranchId)? Load(int laboratoryId)
        => LabVaultFile.Read<Entry>(laboratoryId, FileName) is { } e ? (e.RefreshToken, e.BranchId) : null;

    public static void Clear(int laboratoryId) => LabVaultFile.Delete(laboratoryId, FileName);
}
