/*
 * Bundles a method name and a string payload with a freshly generated identifier; every field
 * stays writable after construction.
 */
using System; 
#pragma warning disable 1591
namespace Messaging
{
	internal class Request {
		public Request(string methodName, string payload) {
			 // Guid.ToString() gives the hyphenated 36-character form, which is distinct for each
			 // instance unless Id is reassigned later.
			 Id = Guid.NewGuid().ToString(); 
			method = methodName; 
			SetPayload(payload); 
		} 
		private string _id;
		public string Id { 
			get {
			return _id;
			}set {
				this._id = value;
			}
		}
		private string _method;
		public string method { 
			get {
			return _method;
			}set {
				this._method = value;
			}
		}
		private string _payload;
		public string GetPayload() {
			return _payload;
		}
		public void SetPayload(string payload) {
			this._payload = payload;
		}
	} 
} 
#pragma warning restore 1591
