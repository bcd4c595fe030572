/*
 * Contract for any object that accepts a progress value as a percentage.
 */
namespace dbMngLib
{
    public interface IProgressReport
    {
        void SetProgressPct(double pct);
    }
}
