/*
 * Loads a list of report template files into the database over one OLE DB connection and
 * transaction, raising begin and end events around each file with only its file name. The base is
 * given the no-op macro replacer.
 */
using System.Data.OleDb;
using System.IO;
using PatchManager.Configuration.ConfigurationSections;
using PatchManager.Core.DbUpdater;

namespace PatchManager.Core.TemplateUpdater
{
    internal class ReportTemplateUpdater : DbUpdater.DbUpdater
    {
        private readonly string[] _templates;

        public ReportTemplateUpdater(DatabaseUpdateSection configSection, string[] templates) : base(configSection, new EmptyJetQueryMacroReplacer())
        {
            _templates = templates;
            IsAzTemplatesInstallation = true;
        }

        protected override void BeginUpdateLogic()
        {
            using (var conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();

                // All templates share this transaction: if any update throws, Commit is never
                // reached and disposing the transaction rolls back every template applied so far.
                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var template in _templates)
                    {
                        var templateName = Path.GetFileName(template);
                        FireBeginApplyPatch(this, new ParameterEventArgs<string>(templateName));
                        UpdateFactory.UpdateFromSerializedFile(conn, new FileUpdateInfo(template), true, transaction);
                        FireEndApplyPatch(this, new ParameterEventArgs<string>(templateName));
                    }
                    transaction.Commit();
                }
            }
        }
    }
}
