using System;

namespace Flash.DataModel.Tasks;

public sealed class TaskExecutionCount
{
    private const int DEFAULT_EXECUTION_COUNT = 0;
    /// <summary>
    /// Written into both counters by ForceError.
    /// </summary>
    private const int FORCE_ERROR_EXECUTION_COUNT = 3;

    /// <summary>
    ///     Counting gets the value of potential retries, after an error occured during task
    ///     execution.
    /// </summary>
    public int RetrieveExecutionCount { get; private set; } = DEFAULT_EXECUTION_COUNT;

    /// <summary>
    ///     Counting gets the value of potential retries, after an error occured during task
    ///     execution.
    /// </summary>
    public int StoreExecutionCount { get; private set; } = DEFAULT_EXECUTION_COUNT;

    /// <summary>
    ///     Gets the execution count of the task.
    ///     After the first execution, this count should be reset after every use.
    /// </summary>
    public int ExecutionCount => Math.Max(RetrieveExecutionCount, StoreExecutionCount);

    /// <summary>
    /// Any other transport state, including OnPosition, leaves both counters unchanged.
    /// </summary>
    public void IncreaseExecutionCount(PlateTransportState transportState)
    {
        switch (transportState)
        {
            case PlateTransportState.Retrieving:
                ++RetrieveExecutionCount;
                break;
            case PlateTransportState.Storing:
                ++StoreExecutionCount;
                break;
        }
    }

    /// <summary>
    /// Sets both counters to 3, so ExecutionCount reads 3 even if no attempt ran.
    /// </summary>
    public void ForceError()
    {
        RetrieveExecutionCount = FORCE_ERROR_EXECUTION_COUNT;
        StoreExecutionCount = FORCE_ERROR_EXECUTION_COUNT;
    }

    /// <summary>
    /// Each counter resets on its own, and ExecutionCount then follows the other one. Example:
    /// retrieve 2, store 1, reset retrieve gives 1.
    /// </summary>
    public void ResetRetrieveCount()
    {
        RetrieveExecutionCount = DEFAULT_EXECUTION_COUNT;
    }

    public void ResetStoreCount()
    {
        StoreExecutionCount = DEFAULT_EXECUTION_COUNT;
    }
}
