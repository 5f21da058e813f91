/*
 * Plain carrier for one service message, with summary, details, target, severity and source all
 * held as strings; ValidateResponse holds a list of them.
 */
namespace EPiServer.AvataxConnector.Models
{
    public class AvataxMessage
    {
        public virtual string Summary { get; set; }
        public virtual string Details { get; set; }
        public virtual string RefersTo { get; set; }
        public virtual string Severity { get; set; }
        public virtual string Source { get; set; }
    }
}
