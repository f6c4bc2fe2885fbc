using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Credentials;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using OffShootSettings;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// The stored S3 buckets, network shares stored by their UNC path, and hiding storage: a hidden storage stays connected
    /// but has no node in the lists, also after the drives are loaded again; the "HideDisks" setting
    /// keeps the identifiers of the hidden ones.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        #region Buckets

        /// <summary>
        /// Brings the connected buckets in line with the stored ones: the CloudIntegration setting
        /// keeps a JSON list of buckets per provider, the credential store their keys under each
        /// bucket's id. A new bucket is connected and gets an unused node, a known one is updated,
        /// one no longer stored leaves with its nodes.
        /// </summary>
        public Task UpdateS3Buckets()
        {
            var localS3Buckets = new List<LocalS3Bucket>();
            foreach (var provider in Enum.GetValues<S3ProviderType>())
            {
                var buckets = JsonConvert.DeserializeObject<List<LocalS3Bucket>>(SettingProvider.Instance.GetSetting("CloudIntegration").GetValue<string>(provider.ToString())) ?? new List<LocalS3Bucket>();
                foreach (var bucket in buckets)
                {
                    bucket.S3Provider = provider;
                    CredentialsHelper.GetCredentials(bucket.Id, out var accessKey, out var secret);
                    bucket.AccessKey = accessKey;
                    bucket.Secret = secret;
                }
                localS3Buckets.AddRange(buckets);
            }

            RemoveBuckets(localS3Buckets);
            foreach (var localS3Bucket in localS3Buckets)
            {
                if (ConnectedStorage.Any(storage => storage.Identifier == localS3Bucket.Id))
                {
                    UpdateBucket(localS3Bucket);
                }
                else
                {
                    var bucket = new Bucket(localS3Bucket.Id, localS3Bucket.S3Provider, localS3Bucket.Address, localS3Bucket.Location, localS3Bucket.UsePathStyle,
                        localS3Bucket.OptionalPath, localS3Bucket.Label, localS3Bucket.AccessKey, localS3Bucket.Secret, localS3Bucket.Region);
                    ConnectedStorage.Add(bucket);
                    if (!IsStorageHidden(bucket))
                    {
                        AddNodeToList(Unused, new Node(bucket, new[] { bucket.Name }));
                    }
                }
            }

            return Task.CompletedTask;
        }

        #endregion

        #region Network shares

        /// <summary>
        /// Adds an unused node for each network share stored by its UNC path that is not connected yet.
        /// </summary>
        private void LoadUNCDrives()
        {
            foreach (var uncPath in SettingProvider.Instance.UNCPathList.Where(path => !ConnectedStorage.Any(storage => storage is UNCDrive && storage.RootPath == path)))
            {
                var share = new UNCDrive(uncPath);
                ConnectedStorage.Add(share);
                AddNodeToList(Unused, new Node(share, new[] { share.RootPath }));
            }
        }

        #endregion

        #region Hidden storage

        private AsyncObservableCollection<IStorage> _hiddenStorage;

        /// <summary>
        /// The connected storages that are hidden, kept up to date as storages come, go, are hidden
        /// or shown.
        /// </summary>
        public AsyncObservableCollection<IStorage> HiddenStorage
        {
            get
            {
                if (_hiddenStorage == null)
                {
                    _hiddenStorage = new AsyncObservableCollection<IStorage>();
                    ConnectedStorage.CollectionChanged += (sender, e) => UpdateHiddenStorage();
                    UpdateHiddenStorage();
                }
                return _hiddenStorage;
            }
        }

        /// <summary>
        /// Takes the storage's nodes out of every list and keeps it hidden.
        /// </summary>
        public void HideStorage(IStorage storage)
        {
            var hidden = HiddenStorageIdentifiers;
            if (!hidden.Contains(storage.Identifier))
            {
                hidden.Add(storage.Identifier);
                SettingProvider.Instance.SetValue("HideDisks", string.Join(";", hidden));
            }

            foreach (var node in Unused.Concat(Sources).Concat(Destinations).Where(node => node.Storage == storage).Distinct().ToList())
            {
                RemoveNodeFromLists(node);
            }

            SetTransferPossibleAndNewTransfersCount();
            UpdateHiddenStorage();
        }

        /// <summary>
        /// Shows the hidden storage again, as an unused node.
        /// </summary>
        public void ShowStorage(IStorage storage)
        {
            SettingProvider.Instance.SetValue("HideDisks", string.Join(";", HiddenStorageIdentifiers.Where(identifier => identifier != storage.Identifier)));

            if (!Unused.Any(node => node.Storage == storage))
            {
                AddNodeToList(Unused, new Node(storage, new[] { storage.Name }));
            }
            UpdateHiddenStorage();
        }

        private void UpdateHiddenStorage()
        {
            if (_hiddenStorage == null)
            {
                return;
            }

            var hidden = ConnectedStorage.Where(IsStorageHidden).ToList();
            _hiddenStorage.RemoveWhere(storage => !hidden.Contains(storage));
            foreach (var storage in hidden.Where(storage => !_hiddenStorage.Contains(storage)))
            {
                _hiddenStorage.Add(storage);
            }
        }

        private bool IsStorageHidden(IStorage storage)
        {
            return HiddenStorageIdentifiers.Contains(storage.Identifier);
        }

        private static List<string> HiddenStorageIdentifiers =>
            (SettingProvider.Instance.GetValue<string>("HideDisks") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();

        #endregion
    }
}
