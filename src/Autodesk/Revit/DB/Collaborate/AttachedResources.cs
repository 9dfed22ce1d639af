using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Attached resources manages initiating collaboration in a cloud shared model transmitting major model resources.
    /// </summary>
    class AttachedResources
    {
        private Document _document;
        private Guid _projectId;
        private Guid _modelId;
        private string _projectName = "";

        /// <summary>
        /// Stores the ids without checking them; only the project name is fetched here.
        /// </summary>
        public AttachedResources(Document document, Guid projectId, Guid modelId)
        {
            _document = document;
            _projectId = projectId;
            _modelId = modelId;

            // Due to limitations in the AdWebsdkManagementService website, 
            // we expose many interfaces synchronously so as to not confuse asynchronous code with asynchronous services.
            // Additionally cache names so Management DB process is not consuming resources during Model DB process by requerying it.
            try
            {
                // A failed lookup leaves the project name empty rather than failing construction,
                // so collaboration can still start without the name.
                _projectName = SynchronousManagementClientAccess.GetProject(_projectId).Name;
            }
            catch (System.Exception)
            {
                _projectName = "";
            }
        }

        /// <summary>
        /// Transmit major model resources to A360.
        /// 
        /// Plus a mandatory transaction and sync with central.
        /// </summary>
        public void InitiateCollaboration()
        {
            using (Transaction transaction = new Transaction(_document, "Initiate Collaboration: Attached Resources"))
            {
                // Starting and committing with no changes gives the model a committed transaction
                // before the synchronize that follows.
                transaction.Start(); // Fake a transaction, required on confirmation of cloud based model creation.
                transaction.Commit();
            }

            CollaborateUtils.JournalCollaborationStatus(_document.Application, "AttachedResources.InitiateCollaboration", "starting Sync With Central after sending attached resources to A360.");
            TransactWithCentralOptions transactOptions = new TransactWithCentralOptions();
            SynchronizeWithCentralOptions syncOptions = new SynchronizeWithCentralOptions();
            syncOptions.Comment = "Synchronized by AttachedResources.InitiateCollaboration";
            // Runs after the transaction is committed and disposed, since synchronizing with
            // central is not allowed while a transaction is open.
            _document.SynchronizeWithCentral(transactOptions, syncOptions);
            CollaborateUtils.JournalCollaborationStatus(_document.Application, "AttachedResources.InitiateCollaboration", "finished Sync With Central after sending attached resources to A360.");
        }
    }
}
