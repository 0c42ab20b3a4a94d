/*
 * Holds the root log directory and, during construction, creates a "Reports" subdirectory beneath
 * it through the injected file-system utility. Enabled records whether that succeeded. On any
 * failure, the error is logged, Enabled is false and ReportLocation stays null, so callers should
 * check Enabled before using the reports path.
 */
using System;
using System.IO;
using NLog;
using Reaver.Infrastructure.Utilities;

namespace Alexa.LogManager
{
    public class LogManager : ILogManager
    {
        private static readonly NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Root directory for Reaver client logs.
        /// </summary>
        private readonly DirectoryInfo rootLogDirectory;
        private readonly IFileSystemUtility fileSystemUtility;
        private DirectoryInfo rootReportsDirectory;

        /// <summary>
        /// Retrieves the location where the logs will be placed.
        /// </summary>
        public DirectoryInfo LogLocation => rootLogDirectory;

        /// <summary>
        /// Retrieves the report location where the report will be placed.
        /// </summary>
        public DirectoryInfo ReportLocation => rootReportsDirectory;

        public bool Enabled { get; }


        public LogManager(DirectoryInfo rootLogLocation, IFileSystemUtility fileSystemUtility )
        {
            this.rootLogDirectory = rootLogLocation;
            this.fileSystemUtility = fileSystemUtility;

            try
            {
                // CreateRootReportsFolder already catches its own exceptions. This outer catch
                // covers anything thrown outside it.
                Enabled = CreateRootReportsFolder();
                LOG.Trace( "Reaver log manager initialized" );
            }
            catch (Exception t)
            {
                LOG.Error( t, "Exception occurred while initializing log manager. Disabling error reporting." );
                Enabled = false;
            }
        }

        private bool CreateRootReportsFolder()
        {
            try
            {
                // ReportLocation is assigned only after the directory call returns without
                // throwing.
                rootReportsDirectory = CreateSubDirectory( rootLogDirectory, "Reports" );
                return true;
            }
            catch (Exception e)
            {
                LOG.Error( e, "Failed to create root reports folder" );
                return false;
            }
        }

        private DirectoryInfo CreateSubDirectory( DirectoryInfo parentDirectory, string subDirectoryName )
        {
            // The path is built from the parent's full name. A root of C:\Logs gives
            // C:\Logs\Reports.
            var subDir = new DirectoryInfo( Path.Combine(parentDirectory.FullName, subDirectoryName) );
            try
            {
                fileSystemUtility.CreateDirectory( subDir );
                return subDir;
            }
            catch (Exception e)
            {
                LOG.Error( e, "Failed to create sub directory" );
                // Rethrown so that CreateRootReportsFolder can turn the failure into Enabled being
                // false.
                throw;
            }
        }


    }
}
