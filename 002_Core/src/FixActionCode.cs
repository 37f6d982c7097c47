/*
 * Three stage codes in declared order, Started, Action and Finished, valued zero to two.
 */
namespace Core
{
    public enum FixActionCode
    {
        Started,
        Action,
        Finished
    }
}
