/*
 * On a first run, renames every .txt file in the activity log directory to a .old name, so those
 * logs don't match the IDs of new tasks. A missing directory means there is nothing to do.
 */
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Util;
using Raven.Client;
using System.IO;

namespace CalvaDor.Storage.Initialization.FirstRun
{
  public class ActivityLogStorageCleaner : IFirstRunInitializer
  {
    private readonly ICalvaDorStorageConfiguration config;
    private readonly IOctopusFileSystem fileSystem;

    public ActivityLogStorageCleaner(ICalvaDorStorageConfiguration config, IOctopusFileSystem fileSystem)
    {
      this.config = config;
      this.fileSystem = fileSystem;
    }

    public void Initialize(IDocumentStore store)
    {
      var log = Log.Octopus();
      log.Verbose("First run, so checking for stale activity logs");

      bool hasLogFiles = false;
      if (fileSystem.DirectoryExists(config.ActivityLogDirectory))
      {
        foreach (var oldFile in fileSystem.EnumerateFiles(config.ActivityLogDirectory, "*.txt"))
        {
          // The flag makes the notice log once per run instead of once per file.
          if (!hasLogFiles)
          {
            log.InfoFormat("Found existing activity log files in '{0}', these will be renamed to '*.old' files so that they don't match new task IDs.", config.ActivityLogDirectory);
            hasLogFiles = true;
          }

          var newFile = oldFile + ".old";
          // When the .old name may already be taken, Uniquifier is given File.Exists as its test,
          // a "-{0}" suffix pattern and a start of 1 to pick a free name.
          newFile = Uniquifier.UniquifyString(newFile, File.Exists, "-{0}", 1);
          fileSystem.MoveFile(oldFile, newFile);
        }
      }
    }
  }
}
