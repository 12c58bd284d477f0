/*
 * Contract turning a transition request into a scored plan with timing.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface ITransitionPlanner
{
    Task<TransitionPlan> PlanAsync(TransitionRequest request, CancellationToken cancellationToken = default);
}
