using Prilenia.Data;

namespace Prilenia.Services;

public class TransactionRulesService(AppDbContext db)
{
    public Task<int> ApplyRulesAsync() => Task.FromResult(0); // SKELETON
}
