/*
 * Holds one process-wide IImageAccessService instance that other code assigns and reads.
 */
namespace NetExamService
{
    using Forward.Toolkit.Extensions;

    public static class ImageAccessServiceManager
    {
        public static IImageAccessService ImageAccessService { get; set; }
    }
}
