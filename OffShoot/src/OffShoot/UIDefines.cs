/*
 * Exposes the application's image and brush resources as static properties, and maps storage nodes
 * to the image that stands for them. Every property looks its key up in the current WPF
 * Application's resource dictionaries on each read, and nothing is cached here. DetermineNodeImage
 * for an INode sends cloud drives to their provider icon and root nodes to GetNodeImageForRoot. It
 * gives files and folders icons from IconHelper and collections the collection images.
 * GetNodeImageForRoot prefers an icon the volume supplies, then falls back through storage type,
 * S3 provider and vendor flags to fixed images.
 */
using IBusinessLogic.Entities.Nodes;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OffShoot
{
    /// <summary>
    /// Holds no state of its own; the image members dereference Application.Current directly, so an
    /// Application whose resources contain these keys must exist before they are read.
    /// </summary>
    public static class UIDefines
    {
        /// <summary>
        /// Pattern shared by the image properties: FindResource throws
        /// ResourceReferenceKeyNotFoundException when the key is absent, while the as cast yields
        /// null when the key exists but holds something other than a BitmapImage.
        /// </summary>
        public static BitmapImage? AppIcon
        {
            get => Application.Current.FindResource("ImageOffShootLogo") as BitmapImage;
        }

        public static BitmapImage? AppIconPro
        {
            get => Application.Current.FindResource("ImageOffShootProLogo") as BitmapImage;
        }

        public static BitmapImage? AppIconProMini
        {
            get => Application.Current.FindResource("ImageOffShootProLogoMini") as BitmapImage;
        }

        public static BitmapImage? BetaLabel
        {
            get => Application.Current.FindResource("ImageBetaLabel") as BitmapImage;
        }

        public static BitmapImage? TransparentIcon
        {
            get => Application.Current.FindResource("ImageTransparentLogo") as BitmapImage;
        }

        public static BitmapImage? ConnectIcon
        {
            get => Application.Current.FindResource("ImageConnectLogo") as BitmapImage;
        }

        public static BitmapImage? GreyPin
        {
            get => Application.Current.FindResource("ImagePinGrey") as BitmapImage;
        }

        public static BitmapImage? BluePin
        {
            get => Application.Current.FindResource("ImagePinBlue") as BitmapImage;
        }

        public static BitmapImage? FileCollectionImage
        {
            get => Application.Current.FindResource("ImageFileCollection") as BitmapImage;
        }

        public static BitmapImage? FolderCollectionImage
        {
            get => Application.Current.FindResource("ImageFolderCollection") as BitmapImage;
        }

        public static BitmapImage? MixedCollectionImage
        {
            get => Application.Current.FindResource("ImageMixedCollection") as BitmapImage;
        }


        /// <summary>
        /// Fallback image used by the node and root mapping methods below whenever no more specific
        /// icon is found.
        /// </summary>
        public static BitmapImage? DiskImageDefault
        {
            get => Application.Current.FindResource("ImageHdd") as BitmapImage;
        }
        public static BitmapImage? DiskImageNetwork
        {
            get => Application.Current.FindResource("ImageNetworkHdd") as BitmapImage;
        }
        public static BitmapImage? DiskImageWindows
        {
            get => Application.Current.FindResource("ImageWindowsHdd") as BitmapImage;
        }

        public static BitmapImage? ProIcon
        {
            get => Application.Current.FindResource("ImageProMode") as BitmapImage;
        }

        public static BitmapImage? DiskImageRalleLor
        {
            get => Application.Current.FindResource("ImageRalleLorHdd") as BitmapImage;
        }

        /// <summary>
        /// Each provider comes with a logo, a full-size disk image that GetNodeImageForRoot picks
        /// by S3 provider, and a Small variant.
        /// </summary>
        public static BitmapImage? ImageAWSLogo
        {
            get => Application.Current.FindResource("ImageAWSLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageAWS
        {
            get => Application.Current.FindResource("ImageAWS") as BitmapImage;
        }
        public static BitmapImage? DiskImageAWSSmall
        {
            get => Application.Current.FindResource("ImageAWSSmall") as BitmapImage;
        }

        public static BitmapImage? ImageBackblazeLogo
        {
            get => Application.Current.FindResource("ImageBackblazeLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageBackblaze
        {
            get => Application.Current.FindResource("ImageBackblaze") as BitmapImage;
        }
        public static BitmapImage? DiskImageBackblazeSmall
        {
            get => Application.Current.FindResource("ImageBackblazeSmall") as BitmapImage;
        }

        public static BitmapImage? ImageGenericS3Logo
        {
            get => Application.Current.FindResource("ImageGenericS3Logo") as BitmapImage;
        }

        public static BitmapImage? DiskImageGenericS3
        {
            get => Application.Current.FindResource("ImageGenericS3") as BitmapImage;
        }
        public static BitmapImage? DiskImageGenericS3Small
        {
            get => Application.Current.FindResource("ImageGenericS3Small") as BitmapImage;
        }

        public static BitmapImage? ImageObjectMatrixLogo
        {
            get => Application.Current.FindResource("ImageObjectMatrixLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageObjectMatrix
        {
            get => Application.Current.FindResource("ImageObjectMatrix") as BitmapImage;
        }
        public static BitmapImage? DiskImageObjectMatrixSmall
        {
            get => Application.Current.FindResource("ImageObjectMatrixSmall") as BitmapImage;
        }

        public static BitmapImage? ImageWasabiLogo
        {
            get => Application.Current.FindResource("ImageWasabiLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageWasabi
        {
            get => Application.Current.FindResource("ImageWasabi") as BitmapImage;
        }
        public static BitmapImage? DiskImageWasabiSmall
        {
            get => Application.Current.FindResource("ImageWasabiSmall") as BitmapImage;
        }

        public static BitmapImage? ImageSeagateLogo
        {
            get => Application.Current.FindResource("ImageSeagateLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageSeagate
        {
            get => Application.Current.FindResource("ImageSeagate") as BitmapImage;
        }
        public static BitmapImage? DiskImageSeagateSmall
        {
            get => Application.Current.FindResource("ImageSeagateSmall") as BitmapImage;
        }

        public static BitmapImage? ImageStorjLogo
        {
            get => Application.Current.FindResource("ImageStorjLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageStorj
        {
            get => Application.Current.FindResource("ImageStorj") as BitmapImage;
        }
        public static BitmapImage? DiskImageStorjSmall
        {
            get => Application.Current.FindResource("ImageStorjSmall") as BitmapImage;
        }

        public static BitmapImage? ImageAmoveLogo
        {
            get => Application.Current.FindResource("ImageAmoveLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageAmove
        {
            get => Application.Current.FindResource("ImageAmove") as BitmapImage;
        }
        public static BitmapImage? DiskImageAmoveSmall
        {
            get => Application.Current.FindResource("ImageAmoveSmall") as BitmapImage;
        }

        public static BitmapImage? ImageSymplyLogo
        {
            get => Application.Current.FindResource("ImageSymplyLogo") as BitmapImage;
        }

        public static BitmapImage? DiskImageSymply
        {
            get => Application.Current.FindResource("ImageSymply") as BitmapImage;
        }
        public static BitmapImage? DiskImageSymplySmall
        {
            get => Application.Current.FindResource("ImageSymplySmall") as BitmapImage;
        }

        public static BitmapImage? MhlFile
        {
            get => Application.Current.FindResource("ImageMhlFile") as BitmapImage;
        }

        /// <summary>
        /// Looks an image up by a caller-supplied resource key instead of a fixed one;
        /// GetNodeImageForRoot passes the IXDEFEN device identifier as that key.
        /// </summary>
        public static BitmapImage? DiskImageIXDEFEN(string filename)
        {
            // A key with no matching resource makes FindResource throw, and that is turned into
            // the default disk image; a key that exists but is not a BitmapImage still yields
            // null.
            try
            {
                return Application.Current.FindResource(filename) as BitmapImage;
            }
            catch
            {
                // The fallback performs its own fresh FindResource lookup, so it depends on the
                // ImageHdd key being present.
                return DiskImageDefault;
            }
        }

        public static BitmapImage? CanisterIcon
        {
            get => Application.Current.FindResource("ImageCanisterLogo") as BitmapImage;
        }

        public static BitmapImage? FoolcatIcon
        {
            get => Application.Current.FindResource("ImageFoolcatLogo") as BitmapImage;
        }

        public static BitmapImage? ScratchIcon
        {
            get => Application.Current.FindResource("ImageScratchLogo") as BitmapImage;
        }

        public static BitmapImage? IconikIcon
        {
            get => Application.Current.FindResource("ImageIconikLogo") as BitmapImage;
        }

        public static BitmapImage? RallelorIcon
        {
            get => Application.Current.FindResource("ImageRallelorLogo") as BitmapImage;
        }

        public static BitmapImage? IXDEFENIcon
        {
            get => Application.Current.FindResource("ImageIXDEFENLogo") as BitmapImage;
        }

        public static BitmapImage? ExplorerExtensionIcon
        {
            get => Application.Current.FindResource("ImageExplorerExtensionLogo") as BitmapImage;
        }

        /// <summary>
        /// The brush getters apply a null-conditional to Application.Current, so they return null
        /// instead of throwing when no Application instance exists; a missing key still throws from
        /// FindResource.
        /// </summary>
        public static SolidColorBrush? TSFUISolidColorBrushBlack
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushBlack") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushBlue1
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushBlue1") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushBlue2
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushBlue2") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushGreen
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushGreen") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushGrey1
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushGrey1") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushGrey2
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushGrey2") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushGrey3
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushGrey3") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushGrey5
        {
            get => Application.Current.FindResource("TSFUISolidColorBrushGrey5") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushRed
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushRed") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushWhite
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushWhite") as SolidColorBrush;
        }
        public static SolidColorBrush? TSFUISolidColorBrushTransparant
        {
            get => Application.Current?.FindResource("TSFUISolidColorBrushTransparant") as SolidColorBrush;
        }
        public static SolidColorBrush? DropZoneRectangleStroke
        {
            get => Application.Current?.FindResource("DropZoneRectangleStroke") as SolidColorBrush;
        }

        /// <summary>
        /// Extension that picks the image for a concrete node. Cloud-drive storage is checked
        /// before the node type, so a folder or file on a cloud drive also shows the provider icon.
        /// </summary>
        public static BitmapImage? DetermineNodeImage(this INode node)
        {
            if (node.Storage is IBusinessLogic.Entities.Storage.CloudDrive cloudDrive)
            {
                // IconResource may produce no icon, in which case the default disk image stands
                // in; GetNodeImageForRoot opens with the same two steps.
                var result = IconHelper.GetIconFromIconResource(cloudDrive.IconResource);
                return result ?? DiskImageDefault;
            }

            // Only a SourceNode can carry CascadingNodeImagePath; for any other node, or when it
            // is null, the icon comes from the node's first path. Folder and file nodes therefore
            // need at least one entry in Paths when no override is set.
            string overridenPath = (node as IBusinessLogic.Entities.Nodes.SourceNode)?.CascadingNodeImagePath;

            // Node types outside the listed cases produce null, so callers must cope with a
            // missing image.
            return node.NodeType switch
            {
                NodeType.ROOT => GetNodeImageForRoot(node.Storage),
                NodeType.FOLDER => IconHelper.GetIconForFolder(overridenPath ?? node.Paths[0]),
                NodeType.FILE => IconHelper.GetIconForFile(overridenPath ?? node.Paths[0]),
                NodeType.FOLDERCOLLECTION => FileCollectionImage,
                NodeType.FILECOLLECTION => FolderCollectionImage,
                NodeType.MIXEDCOLLECTION => MixedCollectionImage,
                _ => null
            };
        }

        /// <summary>
        /// Type-only variant for when no node instance is at hand: no storage or path is consulted,
        /// so roots get the default disk image and files and folders get collection images instead
        /// of shell icons.
        /// </summary>
        public static BitmapImage? DetermineNodeImage(this NodeType nodeType)
        {
            // Stays null for any node type the switch does not list.
            BitmapImage? image = null;

            switch (nodeType)
            {
                case NodeType.ROOT:
                    image = DiskImageDefault;
                    break;

                case NodeType.FILE:
                case NodeType.FOLDERCOLLECTION:
                    image = FileCollectionImage;
                    break;

                case NodeType.FOLDER:
                case NodeType.FILECOLLECTION:
                    image = FolderCollectionImage;
                    break;

                case NodeType.MIXEDCOLLECTION:
                    image = MixedCollectionImage;
                    break;
            }

            return image;
        }

        /// <summary>
        /// Chooses a root node's image in priority order. A cloud provider icon comes first, then
        /// an icon the volume supplies. After that comes a generic image chosen by storage type, S3
        /// provider or vendor support flags, and finally the default disk image.
        /// </summary>
        public static BitmapImage? GetNodeImageForRoot(IBusinessLogic.Entities.Storage.IStorage storage)
        {
            // check if there is a cloud provider icon
            if (storage is IBusinessLogic.Entities.Storage.CloudDrive cloudDrive)
            {
                // Returning here means a cloud drive never reaches the disk icon lookup below.
                var result = IconHelper.GetIconFromIconResource(cloudDrive.IconResource);
                return result ?? DiskImageDefault;
            }

            // check if there is a unique icon for this volume
            BitmapImage volumeIcon = IconHelper.GetIconFromDisk(storage.RootPath);
            // finalIcon keeps the volume's own icon unless that lookup returned null; only then
            // does the mapping below replace it.
            BitmapImage? finalIcon = volumeIcon;

            // The generic mapping runs only when the volume supplies no icon of its own. DAS and
            // NAS are tested before RalleLor and IXDEFEN support, so a DAS or NAS volume never gets a
            // vendor icon from this chain.
            if (volumeIcon == null)
            {
                // no unique icon exists, try to map to a core set of generic icons

                if (storage.StorageType == IBusinessLogic.Entities.Storage.StorageType.WINDRIVE)
                    finalIcon = DiskImageWindows;
                else if (storage.StorageType == IBusinessLogic.Entities.Storage.StorageType.NETWORK)
                    finalIcon = DiskImageNetwork;
                else if (storage.StorageType == IBusinessLogic.Entities.Storage.StorageType.S3)
                {
                    // Storage whose type is S3 must be a Bucket, since S3Provider is read through
                    // an as cast with no null check. Example: a Bucket with provider WASABI and no
                    // volume icon ends at DiskImageWasabi.
                    switch ((storage as IBusinessLogic.Entities.Storage.Bucket).S3Provider)
                    {
                        case Resources.Types.S3ProviderType.AWS:
                            finalIcon = DiskImageAWS;
                            break;
                        case Resources.Types.S3ProviderType.AMOVE:
                            finalIcon = DiskImageAmove;
                            break;
                        case Resources.Types.S3ProviderType.BACKBLAZE:
                            finalIcon = DiskImageBackblaze;
                            break;
                        case Resources.Types.S3ProviderType.OBJECTMATRIX:
                            finalIcon = DiskImageObjectMatrix;
                            break;
                        case Resources.Types.S3ProviderType.WASABI:
                            finalIcon = DiskImageWasabi;
                            break;
                        case Resources.Types.S3ProviderType.SEAGATE:
                            finalIcon = DiskImageSeagate;
                            break;
                        case Resources.Types.S3ProviderType.STORJ:
                            finalIcon = DiskImageStorj;
                            break;
                        case Resources.Types.S3ProviderType.SYMPLY:
                            finalIcon = DiskImageSymply;
                            break;
                        // Any provider value not listed above gets the generic S3 image.
                        default:
                            finalIcon = DiskImageGenericS3;
                            break;
                    }
                }
                else if (storage.RalleLorFeatures.Supported)
                    finalIcon = DiskImageRalleLor;
                else if (storage.IXDEFENFeatures.Supported)
                    finalIcon = DiskImageIXDEFEN(storage.IXDEFENFeatures.Device.Identifier);
                else
                    finalIcon = DiskImageDefault;
            }

            // The result can still be null when a chosen resource exists under its key but is not
            // a BitmapImage.
            return finalIcon;
        }
    }
}
