/*
 * Declares a plan that holds lanes and jobs and creates follow-up jobs. It builds a verification
 * job or a metadata and thumbnail job from a transfer, and a repair job from a verification job
 * and its result.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Process;
using System.ComponentModel;

namespace IBusinessLogic.Entities.Plan
{
    public interface IPlan : INotifyPropertyChanged
    {
        DateTime CreationDate { get; }

        IReadOnlyList<ILane> Lanes { get; }
        /// <summary>
        /// Jobs is a mutable List, while Lanes is read-only.
        /// </summary>
        List<IJob> Jobs { get; }

        IVerificationJob CreateVerificationJob(ITransfer transferJob);
        IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult);
        IMetadataAndThumbnailJob CreateMetadaAndThumbnailJob(ITransfer transferJob);
    }
}
