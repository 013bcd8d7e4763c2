using System.Collections.Generic;
using ArasES_TaskManager;
using ElraBex;

namespace ArasES_Runtime
{
    /// <summary>
    /// A crawler of the agent.
    /// </summary>
    public interface WorkflowInterface
    {
        /// <summary>
        /// Returns whether the iteration finished. The scheduler reports this to Innovator; an
        /// exception is reported as errors instead.
        /// </summary>
        bool Run();
    }

    /// <summary>
    /// The helpers that the agent shares with its crawlers.
    /// </summary>
    public class RuntimeContext : AppContext
    {
        public ArasHelper arasHelper { get; set; }
        public CrawlersStates crawlersStates { get; set; }
        public SolrHelper solrQueueHelper { get; set; }
    }

    /// <summary>
    /// The context of one crawler run: its settings (id, paging, threads_count and its Name:value parameters) and helpers.
    /// </summary>
    public class WorkflowContext : RuntimeContext
    {
        /// <summary>
        /// Always holds "id", "paging" and "threads_count"; a parameter with the same name
        /// overrides them.
        /// </summary>
        public Dictionary<string, string> workflowData { get; set; }
        public SolrHelper solrHelper { get; set; }
        public SearchConfiguration searchConfiguration { get; set; }
        public FileProcessorHelper fileProcessorHelper { get; set; }
    }
}
