using Prilenia.Data;

namespace Prilenia.Services;

public record SpendingAlert(string Message);

public class SpendingAlertService(AppDbContext db)
{
    public static event Action<SpendingAlert>? AlertFired;

    public Task CheckAsync() => Task.CompletedTask; // SKELETON
}
