namespace Resources.Types
{
	/// <summary>
	/// Target storage provider for S3-compatible uploads.
	/// </summary>
	public enum S3ProviderType
	{
		AWS,
		GENERIC,
		BACKBLAZE,
		OBJECTMATRIX,
		WASABI,
		SEAGATE,
		STORJ,
		AMOVE,
		SYMPLY,
		// named so by the engine's storage (IBusinessLogic)
		StorageGRID,
		MinIO
	}
}
