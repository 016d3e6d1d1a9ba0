/*
 * Holds the three tasks a caller can await for one bag's stages.
 */
using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class BagDownloaderTasks
    {
        public Task WhenProcessed { get; set; }
        public Task WhenDownloaded { get; set; }
        public Task WhenExtracted { get; set; }
    }
}
