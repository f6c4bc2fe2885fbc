using System.ComponentModel;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Verifies a folder against its MHL files.
    /// </summary>
    public interface IMhlVerificationJob : IJob, INotifyPropertyChanged
    {
        string MhlFilePath { get; }
        MHLType MHLType { get; }
        int ReadProgress { get; }
        int VerificationProgress { get; }
        int TotalFilesToProcess { get; }
        bool MhlVerificationLogAvailable { get; }
        void OpenMhlVerificationLog();
    }
}
