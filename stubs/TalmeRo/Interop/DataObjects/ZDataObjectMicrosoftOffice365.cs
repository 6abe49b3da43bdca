// Stand-in for the maker's framework (TalmeRo.Interop.DataObjects): drag data for an item of a
// Microsoft 365 account, which names the account (the part of its address before '@') it belongs to.
namespace TalmeRo.Interop.DataObjects
{
    public class ZDataObjectMicrosoftOffice365 : ZDataObject
    {
        private readonly string identity;

        public ZDataObjectMicrosoftOffice365(object data, string identity)
            : base(data as System.Windows.Forms.IDataObject ?? new System.Windows.Forms.DataObject(data), false)
        {
            this.identity = identity;
        }

        public string GetIdentity() => identity;
    }
}
