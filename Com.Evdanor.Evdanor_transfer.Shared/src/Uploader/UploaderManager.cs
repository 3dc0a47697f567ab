/*
 * Holds one process-wide uploader factory, null until something assigns it.
 */
namespace Com.Evdanor.Evdanor_transfer.Uploader
{
    public static class UploaderManager
    {
        public static IUploaderFactory Factory { get; set; }
    }
}
