/*
 * Declares the notifications an event logger receives: disks being added, removed, busy or idle,
 * all disks idle, sources added, completed file copies, checkpoint issues, app start and added
 * transfer groups, plus a query for events supported by available scripts.
 */
using System;
using System.Collections.Generic;
using Resources.Types;

namespace EventLogging.Interfaces;

public interface IEventLogs
{
    void DiskAdded(DiskInformation diskInformation);

    void DiskRemoved(DiskInformation diskInformation);

    void DiskBusy(DiskInformation diskInformation);

    /// <summary>
    /// Besides the disk, this passes its source and destination roles and whether any transfers
    /// failed as three separate flags.
    /// </summary>
    void DiskIdle(DiskInformation diskInformation, bool source, bool destination, bool hasFailedTransfers);

    void AllDisksIdle();

    void SourceAdded(string sourceName, string[] sourcePaths);

    void FileCopyCompleted(FileCopyInformation copyInformation);

    void CheckpointIssue(string filePath);

    void AppStarted();

    void TransfersAdded(TransferType transferType, TransferGroupInformation[] transferGroups, DateTime addedAt);

    /// <summary>
    ///     Get the supported events information from the available scripts in
    ///     directory
    /// </summary>
    /// <returns>List of EventScriptInformation</returns>
    List<EventScriptInformation> GetSupportedEvents();
}
