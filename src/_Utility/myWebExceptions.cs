using ClientDealer.Entities.WebEntities.Response.ErrroResponse;
using System;

namespace ClientDealer._Utility {
    /// <summary>
    /// An error answered by the web service: a response without payload or the body of a 500.
    /// </summary>
    public class myWebExceptions : Exception {
        public myWebExceptions(ErrroResponse e) : base(e.message) {
        }

        public myWebExceptions(string message) : base(message) {
        }
    }
}
