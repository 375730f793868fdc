/*
 * Builds an Akka.Streams flow that spreads incoming elements over workerCount async copies of one
 * worker flow and merges their outputs. The output order can differ from the input order.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class FlowHelpers
{
    // https://stackoverflow.com/questions/41888915/what-is-an-akka-stream-flow-wrapper-for-parallelized-work
    public static Flow<TIn, TOut, NotUsed> Balancer<TIn, TOut>(Flow<TIn, TOut, NotUsed> worker, int workerCount)
    {
        return Flow.FromGraph(GraphDsl.Create(b =>
        {
            // Passing true for waitForAllDownstreams holds back elements until every worker branch
            // has signalled demand.
            var balance = b.Add(new Balance<TIn>(workerCount, true));
            var merge = b.Add(new Merge<TOut>(workerCount));
        
            for (var i = 0; i < workerCount; i++)
                b.From(balance).Via(worker.Async()).To(merge);
        
            return new FlowShape<TIn, TOut>(balance.In, merge.Out);
        }));        
    }
}
