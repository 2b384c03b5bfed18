using Prilenia.Data;

namespace Prilenia.Services;

public record RecurringItem(string Name, decimal TypicalAmount, DateTime NextExpected);

public class RecurringDetectionService(AppDbContext db)
{
    public Task<List<RecurringItem>> DetectAsync() => Task.FromResult(new List<RecurringItem>()); // SKELETON
}
