using Valnoro.Core;

namespace Valnoro.Desktop.Services;

/// <summary>The last licence snapshot of a laboratory, the fallback when no seal is stored.</summary>
public static class EntitlementVault
{
    private const string FileName = "entitlement.bin";

    public static void Save(int laboratoryId, EntitlementSnapshot entitlement)
        => LabVaultFile.Write(laboratoryId, FileName, entitlement);

    public static EntitlementSnapshot? Load(int laboratoryId)
        => LabVaultFile.Read<EntitlementSnapshot>(laboratoryId, FileName);

    public static void Clear(int laboratoryId) => LabVaultFile.Delete(laboratoryId, FileName);
}
