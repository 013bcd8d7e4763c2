/*
 * Keeps one shared list of file processors and picks one per vault. Reload asks each processor's
 * status outside the lock, then swaps the whole list in, so readers see either the old or the new
 * list. SetInstancePower changes entries in place, and the balancer reads a copy through
 * FileProcessors.
 */
using System.Collections.Generic;
using System.Linq;
using ArasES_Models;
using ElraBex;

namespace ArasES_TaskManager
{
    /// <summary>
    /// The file processors registered in Solr, with the power each one has free.
    /// </summary>
    public sealed class FileProcessorsStorage
    {
        public static FileProcessorsStorage Instance { get; } = new FileProcessorsStorage();

        private List<FileProcessor> _lstFileProcessors = new List<FileProcessor>();
        private readonly object _lockObject = new object();

        public List<FileProcessor> FileProcessors
        {
            get
            {
                lock (_lockObject)
                {
                    // A new list of the same FileProcessor objects, so callers can enumerate it
                    // without holding the lock.
                    return _lstFileProcessors.ToList();
                }
            }
        }

        /// <summary>
        /// Reads the file processors from Solr, each with its balance.
        /// </summary>
        public void Reload(SolrHelper solrHelper, FileProcessorHelper fileProcessorHelper)
        {
            List<FileProcessor> lstFileProcessors = ArasHelper.GetFileProcessorsFromItem(solrHelper.GetFileProcessors());
            foreach (var fileProcessor in lstFileProcessors)
            {
                int iBalance = fileProcessorHelper.GetFileProcessorStatus(fileProcessor.Url);
                // Both counts restart from the reported balance at each reload.
                fileProcessor.CurrentAgentInstancePower = iBalance;
                fileProcessor.CurrentFPInstancePower = iBalance;
            }
            lock (_lockObject)
            {
                _lstFileProcessors = lstFileProcessors;
            }
        }

        public void SetInstancePower(string sId, int iAgentInstancePower, int iFPInstancePower)
        {
            lock (_lockObject)
            {
                // An unknown id changes nothing; every entry with the id is set.
                foreach (var fileProcessor in _lstFileProcessors.Where(x => x.Id == sId))
                {
                    fileProcessor.CurrentAgentInstancePower = iAgentInstancePower;
                    fileProcessor.CurrentFPInstancePower = iFPInstancePower;
                }
            }
        }
    }

    public sealed class FileProcessorsBalancer
    {
        public static FileProcessorsBalancer Instance { get; } = new FileProcessorsBalancer();

        /// <summary>
        /// The available file processor of the vault with the most free power, or null.
        /// </summary>
        public FileProcessor GetFileProcessor(string sVaultId)
        {
            // Example: in one vault, a processor with Max 4 and current 1 (Rate 0.25) and one with
            // Max 2 and current 1 (Rate 0.5) give the second. Ties keep list order, and a
            // processor with zero agent power is left out.
            return FileProcessorsStorage.Instance.FileProcessors
                .Where(x => x.VaultId == sVaultId && x.CurrentAgentInstancePower > 0)
                .OrderByDescending(x => x.Rate)
                .FirstOrDefault();
        }
    }
}
