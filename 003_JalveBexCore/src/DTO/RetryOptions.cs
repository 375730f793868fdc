/*
 * Derives the retry limit from agent options: Retries 3 gives 3, while 0 keeps the default 5.
 */
namespace JalveBex.Core.DTO
{
    public sealed class RetryOptions
    {
        public int Limit { get; } = 5;

        public RetryOptions(Agent agentOptions)
        {
            if(agentOptions.Retries > 0)
            {
                Limit = agentOptions.Retries;
            }
        }
    }
}
