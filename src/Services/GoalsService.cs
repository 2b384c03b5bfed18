using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;

namespace Prilenia.Services;

public record GoalProgress(Goal Goal, double ProgressPct, string ProjectionNote);

public class GoalsService(AppDbContext db)
{
    /// <summary>
    /// Every goal by Id with its progress: not capped above 100, never below 0. Paydown and
    /// AprTarget measure how far the current value has come from StartValue towards TargetValue;
    /// other types are the account balance as a share of TargetValue.
    /// </summary>
    public async Task<List<GoalProgress>> GetAllAsync()
    {
        var goals = await db.Goals.OrderBy(g => g.Id).ToListAsync();
        var accounts = await db.Accounts.ToListAsync();
        decimal Balance(Goal g) => accounts.FirstOrDefault(a => a.Id == g.AccountId)?.Balance ?? 0m;

        // Balance-weighted rate (an annual fraction) of the active debt accounts that have one
        var debts = accounts.Where(a => a.IsActive && a.Balance < 0 && a.InterestRate != null).ToList();
        var owed = debts.Sum(a => -a.Balance);
        var apr = owed == 0 ? 0m : debts.Sum(a => -a.Balance * a.InterestRate!.Value) / owed;

        static double Pct(decimal part, decimal whole) => whole == 0 ? 0 : Math.Max(0, (double)(part / whole) * 100);

        var result = new List<GoalProgress>();
        foreach (var g in goals)
        {
            switch (g.GoalType)
            {
                case "Paydown":
                    var current = Math.Abs(Balance(g));
                    var left = current - g.TargetValue;
                    result.Add(new GoalProgress(g, Pct(g.StartValue - current, g.StartValue - g.TargetValue),
                        left > 0 ? $"${left:N0} to go" : "Goal reached"));
                    break;
                case "AprTarget":
                    result.Add(new GoalProgress(g, Pct(g.StartValue - apr, g.StartValue - g.TargetValue),
                        $"{apr * 100:N1}% APR now, target {g.TargetValue * 100:N1}%"));
                    break;
                default:
                    var toGo = g.TargetValue - Balance(g);
                    result.Add(new GoalProgress(g, Pct(Balance(g), g.TargetValue),
                        toGo > 0 ? $"${toGo:N0} to go" : "Goal reached"));
                    break;
            }
        }
        return result;
    }
}
