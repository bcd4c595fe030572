/*
 * Bundles an optional progress sink and an optional error sink; either one may be null.
 */
namespace dbMngLib
{
    public class Reporters
    {
        public IProgressReport? progReporter;
        public IErrorReport? errorReporter;

    }
}
