// Replacement for Microsoft Solver Foundation (not served here): the solution types that the
// Nelder-Mead solver hands back.
namespace Microsoft.SolverFoundation.Services
{
    public enum NonlinearResult
    {
        /// <summary>No usable result: the objective was not a finite number.</summary>
        Invalid,
        /// <summary>The simplex converged to a local minimum.</summary>
        LocalOptimal,
        /// <summary>The iteration limit was reached before convergence; the best point so far is returned.</summary>
        Interrupted
    }

    public interface INonlinearSolution
    {
        NonlinearResult Result { get; }

        /// <summary>Index 0 is the goal (the minimised value); the variables are 1 to n in the order of the starting point.</summary>
        double GetValue(int vid);
    }
}
