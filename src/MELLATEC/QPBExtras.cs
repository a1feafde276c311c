namespace MELLATEC
{
    public partial class QueuePropertyBagResolver
    {
        public partial class QPBExtras
        {
            /// <summary>
            /// The queue bag's "QPB" service: it picks the printer context of its owner.
            /// </summary>
            public QPBExtras(string a_sessionId, QueuePropertyBagResolver a_owner)
                : base(a_sessionId, "QPB", true, false)
            {
                SessionId = a_sessionId;
                mOwner = a_owner;
            }
        }
    }
}
