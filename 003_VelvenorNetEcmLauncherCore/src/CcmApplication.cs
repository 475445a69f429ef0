namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// An application of a running job; applications with the same ID share a group ID.
    /// </summary>
    public class CcmApplication
    {
        public string ID { get; set; }

        public int GroupID { get; set; }
    }
}
