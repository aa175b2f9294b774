/*
 * Service response carrying an object id; the id constructor also sets Success status, while the
 * other two constructors leave the id null.
 */
namespace SolraBex.Services.Storage.CDS.Types
{
    internal class PathResponse : ServiceResponse
    {
        public string ObjectId { get; set; }

        public PathResponse()
            : base()
        {
        }

        public PathResponse(RequestStatus status)
            : base(status)
        {
        }

        public PathResponse(string objectId)
            : base(RequestStatus.Success)
        {
            this.ObjectId = objectId;
        }
    }
}
