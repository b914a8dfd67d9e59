/*
 * Runs one greedy kinship split per block of read names as a Worker task. Task receives the
 * block's names and an id, finds the block's heavy and light collections through blockNumbers and
 * pcs, and wraps them in a CloneBundleTwoChains whose MDL scores candidate groups. Each
 * heavy-chain name is fed to a GreedyAggregator in turn, raising OnStepCompleted after every step.
 * The resulting blocks are raised once through OnWorkCompleted. A set with fewer than two names
 * skips the search and comes back as a single block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRio;
using System.Windows;
using TBKMath;
using WinARPP.Properties;
using ARPPLib;
using MMLib3;

namespace WinARPP
{
    public class KinshipInferenceWorker : Worker<string, HashSet<string>>
    {
        private StepCompletedEventHandler _OnStepCompleted;
        public override event StepCompletedEventHandler OnStepCompleted
        {
            add
            {
                StepCompletedEventHandler subscribers;
                StepCompletedEventHandler subscribersExchanged;

                // Ensure that the add will succeed in case there are multiple threads trying
                // to subscribe/unsubscribe to this proprty.
                do
                {
                    subscribers = _OnStepCompleted;
                    StepCompletedEventHandler subscribersCombined = (StepCompletedEventHandler)Delegate.Combine(subscribers, value);
                    // CompareExchange stores the combined list only if the field still holds the
                    // snapshot taken above; if another thread changed it meanwhile, the loop
                    // retries with the fresh value.
                    subscribersExchanged = System.Threading.Interlocked.CompareExchange<StepCompletedEventHandler>(ref _OnStepCompleted, subscribersCombined, subscribers);
                } while (subscribersExchanged != subscribers);
            }
            remove
            {
                StepCompletedEventHandler subscribers;
                StepCompletedEventHandler subscribersExchanged;

                // Ensure that the remove will succeed in case there are multiple threads trying
                // to subscribe/unsubscribe to this proprty.
                do
                {
                    subscribers = _OnStepCompleted;
                    // Delegate.Remove returns the list unchanged when the handler is not
                    // subscribed, so the swap still succeeds and nothing changes.
                    StepCompletedEventHandler subscribersRemoved = (StepCompletedEventHandler)Delegate.Remove(subscribers, value);
                    subscribersExchanged = System.Threading.Interlocked.CompareExchange<StepCompletedEventHandler>(ref _OnStepCompleted, subscribersRemoved, subscribers);
                } while (subscribersExchanged != subscribers);
            }
        }
        private WorkCompletedEventHandler<HashSet<string>> _OnWorkCompleted;
        public override event WorkCompletedEventHandler<HashSet<string>> OnWorkCompleted
        {
            add
            {
                WorkCompletedEventHandler<HashSet<string>> subscribers;
                WorkCompletedEventHandler<HashSet<string>> subscribersExchanged;

                // Ensure that the add will succeed in case there are multiple threads trying
                // to subscribe/unsubscribe to this proprty.
                do
                {
                    subscribers = _OnWorkCompleted;
                    WorkCompletedEventHandler<HashSet<string>> subscribersCombined = (WorkCompletedEventHandler<HashSet<string>>)Delegate.Combine(subscribers, value);
                    subscribersExchanged = System.Threading.Interlocked.CompareExchange<WorkCompletedEventHandler<HashSet<string>>>(ref _OnWorkCompleted, subscribersCombined, subscribers);
                } while (subscribersExchanged != subscribers);
            }
            remove
            {
                WorkCompletedEventHandler<HashSet<string>> subscribers;
                WorkCompletedEventHandler<HashSet<string>> subscribersExchanged;

                // Ensure that the remove will succeed in case there are multiple threads trying
                // to subscribe/unsubscribe to this proprty.
                do
                {
                    subscribers = _OnWorkCompleted;
                    WorkCompletedEventHandler<HashSet<string>> subscribersRemoved = (WorkCompletedEventHandler<HashSet<string>>)Delegate.Remove(subscribers, value);
                    subscribersExchanged = System.Threading.Interlocked.CompareExchange<WorkCompletedEventHandler<HashSet<string>>>(ref _OnWorkCompleted, subscribersRemoved, subscribers);
                } while (subscribersExchanged != subscribers);
            }
        }

        object lockObject = new object();

        /// <summary>
        /// For each block, index 0 holds the heavy chains and index 1 the light chains, as Task
        /// reads them.
        /// </summary>
        readonly List<PolynucleotideCollection<char>[]> pcs;
        /// <summary>
        /// Maps a block's name set to its index in pcs and lightChainType. Unless the dictionary
        /// passed in was built with a set comparer, HashSet keys compare by reference, so a lookup
        /// finds only the very set instance that was registered.
        /// </summary>
        readonly Dictionary<HashSet<string>, int> blockNumbers = new Dictionary<HashSet<string>, int>();

        readonly PMFOnRearrangementParameters heavyPrior;
        readonly PMFOnRearrangementParameters kappaPrior;
        readonly PMFOnRearrangementParameters lambdaPrior;

        readonly RunInfo runInfo;

        readonly bool useMultipleSequenceAlignment;
        readonly bool quicktree;

        /// <summary>
        /// Light chain type per block index; a block index missing here yields default(ChainType).
        /// </summary>
        readonly Dictionary<int, ChainType> lightChainType = new Dictionary<int, ChainType>();

        /// <summary>
        /// The list and dictionaries are kept by reference, replacing the empty field initializers.
        /// </summary>
        public KinshipInferenceWorker(List<PolynucleotideCollection<char>[]> pcs, Dictionary<HashSet<string>, int> blockNumbers,
            PMFOnRearrangementParameters heavyPrior, PMFOnRearrangementParameters kappaPrior, PMFOnRearrangementParameters lambdaPrior,
            RunInfo runInfo, bool useMultipleSequenceAlignment, bool quicktree, Dictionary<int, ChainType> lightChainType)
        {
            this.pcs = pcs;
            this.blockNumbers = blockNumbers;
            this.heavyPrior = heavyPrior;
            this.kappaPrior = kappaPrior;
            this.lambdaPrior = lambdaPrior;
            this.runInfo = runInfo;
            this.useMultipleSequenceAlignment = useMultipleSequenceAlignment;
            this.quicktree = quicktree;
            this.lightChainType = lightChainType;
        }

        public override void Task(object packet)
        {
            List<string> polynucleotidesLeftOut = new List<string>();
            List<HashSet<string>> mAOAinferred = new List<HashSet<string>>();

            // The packet must be a Tuple<IEnumerable<string>, int>; any other type makes this cast
            // throw.
            Tuple<IEnumerable<string>, int> tuple = ((Tuple<IEnumerable<string>, int>)packet);

            // The as cast gives null when Item1 is not a HashSet<string>, and the Count check
            // below then throws NullReferenceException.
            HashSet<string> elements = tuple.Item1 as HashSet<string>;
            int id = tuple.Item2;
            StepCompletedEventArgs stepEvent = new StepCompletedEventArgs(id);
            // With zero or one name there is nothing to group, so the set goes back as one block
            // and no step events are raised.
            if (elements.Count < 2)
            {
                mAOAinferred.Add(elements);
                WorkCompletedEventArgs<HashSet<string>> workEvent = new WorkCompletedEventArgs<HashSet<string>>(mAOAinferred, id);
                // The handler field is invoked without a null check, so a handler must be
                // subscribed to OnWorkCompleted before Task runs.
                _OnWorkCompleted(this, workEvent);
                return;
            }

            CloneBundleTwoChains cb;
            List<string> polynucleotideNames = new List<string>();

            // Throws KeyNotFoundException if the set was not registered in blockNumbers. A block
            // whose reads all lack light chains has no lightChainType entry and an empty bundle.
            cb = new CloneBundleTwoChains(runInfo, pcs[blockNumbers[elements]][0], pcs[blockNumbers[elements]][1],
                heavyPrior, kappaPrior, lambdaPrior);
            cb.LightChainType = this.lightChainType.GetValueOrDefault(blockNumbers[elements]);
            cb.UseMultipleSequenceAlignment = useMultipleSequenceAlignment;
            cb.QuickTree = quicktree;
            // Names come only from the heavy collection, and their order sets the order of greedy
            // steps.
            lock (pcs)
            {
                polynucleotideNames = pcs[blockNumbers[elements]][0].GetNames();
            }
            // cb.MDL serves as the scoring function for the greedy search.
            GreedyAggregator<string> search = new GreedyAggregator<string>(cb.MDL);
            foreach (string name in polynucleotideNames)
            {
                if (!search.Step(name))
                {
                    polynucleotidesLeftOut.Add(name);
                }
                // One step event per name, all tagged with the block id, lets a listener count
                // progress against the block's size.
                _OnStepCompleted(this, stepEvent);
            }

            foreach (var block in search.Blocks)
            {
                mAOAinferred.Add(block);
            }
            // stepEvent.ID holds the same id that arrived in the packet.
            var tempWorkEvent = new WorkCompletedEventArgs<HashSet<string>>(mAOAinferred, stepEvent.ID);
            _OnWorkCompleted(this, tempWorkEvent);
        }
    }
}
