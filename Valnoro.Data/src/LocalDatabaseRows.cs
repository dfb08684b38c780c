/*
 * Immutable positional records, each holding one row of local data.
 */
using Microsoft.Data.Sqlite;

namespace Valnoro.Data;

/// <summary>
/// LocalId is a required string key, but ServerId may be null, so a row can exist locally without a
/// server id.
/// </summary>
public sealed record PatientRow(
    string LocalId,
    int? ServerId,
    string MrId,
    string FullName,
    string Gender,
    string DateOfBirth,
    string? City);

public sealed record CatalogTestRow(int Id, string Code, string Name, int PricePaisa, string CategoryName);

public sealed record BranchRow(int Id, string Code, string Name);
public sealed record OutboxRow(string MutationId, string EntityType, string PayloadJson);
public sealed record DoctorRow(string LocalId, int? ServerId, string FullName);
public sealed record SyncedOrderRow(int ServerId, string OrderNumber, string Status, string PatientName, string MrId, string PayloadJson);
