/*
 * Two single-method interfaces, IncrementValue and DecrementValue, each taking a float step.
 */
namespace ProgressBar.Utils
{
    public interface IIncrementable
    {
        void IncrementValue(float inc);
    }

    public interface IDecrementable
    {
        void DecrementValue(float dec);
    }
}
