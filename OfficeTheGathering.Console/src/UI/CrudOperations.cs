using System.Collections;

namespace OfficeTheGathering.Console.UI;

/// <summary>
/// Async list/create/update/delete operations used by <see cref="TableManagementWindow{T}"/>.
/// </summary>
internal sealed record CrudOperations<T>(
    Func<CancellationToken, Task<ICollection<T>>> GetAll,
    Func<T, CancellationToken, Task<T>> Create,
    Func<string, T, CancellationToken, Task<T>> Update,
    Func<string, CancellationToken, Task> Delete);
