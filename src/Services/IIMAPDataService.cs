namespace LanvaTor.Services
{
    /// <summary>
    /// The IMAP data service's contract; it has no members yet.
    /// </summary>
    public interface IIMAPDataService
    {
    }
}
