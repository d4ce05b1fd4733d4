/*
 * Declares an empty class that has only a parameterless constructor.
 */
namespace MailManager
{
    public class Reference
    {
        public Reference()
        {
        }
    }
}
