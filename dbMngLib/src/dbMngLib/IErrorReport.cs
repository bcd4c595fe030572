/*
 * Contract for any object that accepts an error message as text.
 */
namespace dbMngLib
{
    public interface IErrorReport
    {
        void SetErrorMessage(string message);
    }
}
