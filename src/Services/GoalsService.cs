using Prilenia.Data;
using Prilenia.Data.Models;

namespace Prilenia.Services;

public record GoalProgress(Goal Goal, double ProgressPct, string ProjectionNote);

public class GoalsService(AppDbContext db)
{
    public Task<List<GoalProgress>> GetAllAsync() => Task.FromResult(new List<GoalProgress>()); // SKELETON
}
