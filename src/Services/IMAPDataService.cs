/*
 * Implements IIMAPDataService with an empty constructor and no members of its own.
 */
using Avalonia;
using Aspose.Email;
using LanvaTor.Models;

namespace LanvaTor.Services
{
    public class IMAPDataService : IIMAPDataService
    {
        public IMAPDataService()
        {
        }
    }
}
