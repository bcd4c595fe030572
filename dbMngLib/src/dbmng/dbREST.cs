/*
 * Serves one SQLite-backed resource over HTTP with HttpListener. GET lists IDs or returns one
 * entry, POST creates an entry under a new GUID, PUT replaces an entry and DELETE removes one.
 * Start runs a blocking loop that takes one request at a time. ProcessRequest dispatches on the
 * method to a handler, which sets the body text and status through ref parameters, and then writes
 * the reply. Bodies for POST and PUT must pass the injected validator, which also fills in all
 * fields before storing and before returning an entry.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace dbmng
{
    public class dbREST
    {
        private HttpListener _listener;
        private dbAccess _db;

        private string _resourceName;
        private LoggerMod _logger;
        /// <summary>
        /// Decides which JSON bodies are accepted, supplies the example shown in 400 replies, and
        /// completes data with all fields on POST, PUT and single-entry GET.
        /// </summary>
        private IJsonItemValidator _jsonItemValidator;

        /// <summary>
        /// Query parameter names that may filter the list route. The list is empty by default, so
        /// GET lists all IDs until SetListOfIDFilters is called.
        /// </summary>
        List<string> _listIDFilters = new List<string>();

        public dbREST(string dbPath, string listenerPrefix, string resourceName, LoggerMod logger,   IJsonItemValidator jsonItemValidator)
        { 

            if (!listenerPrefix.EndsWith("/"))
            {

                listenerPrefix += "/";

            }
            _logger = logger;
            _jsonItemValidator = jsonItemValidator;
            _db = new dbAccess(dbPath);
            _resourceName = resourceName;
            _listener = new HttpListener();
            _listener.Prefixes.Add(listenerPrefix);

        }
        /// <summary>
        /// Order matters: the first name in this list with a non-empty query value picks the
        /// filter, and the rest are ignored.
        /// </summary>
        public void SetListOfIDFilters(List<string> listIDFilters)
        {
            _listIDFilters = listIDFilters;
        }
        /// <summary>
        /// Blocks the calling thread for good. Each request is read and answered before the next
        /// GetContext, so a slow request delays all others; the loop only ends through an
        /// exception.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Console.WriteLine("Listening for requests...");
            while (true)
            {
                var context = _listener.GetContext();
                ProcessRequest(context);
            }
        }

        /// <summary>
        /// Three cases: exactly /{resource} or /{resource}/ lists IDs, any longer path under
        /// /{resource}/ returns one entry, and anything else gets a 404, with a hint when the path
        /// is the root.
        /// </summary>
        private void ProcessRequestGet(HttpListenerContext context, ref string responseString, ref HttpListenerResponse response)
        {
            var request = context.Request;

            string expectedPathForList = "/" + _resourceName;
            string expectedPathForListSlashAppended = "/" + _resourceName + "/";
        

            string expectedPathForSingleResource = "/" + _resourceName + "/";

            if (request.Url.AbsolutePath == expectedPathForList
                || request.Url.AbsolutePath == expectedPathForListSlashAppended)
            {
                string filterKey = "";
                string filterValue = "";
                // Example: with filters [owner, status] and query ?status=open&owner=bob, owner
                // comes first in the list, so only owner=bob is applied.
                for (int i = 0; i < _listIDFilters.Count(); i++)
                {
                    var value = request.QueryString[_listIDFilters[i]];
                    if (!string.IsNullOrEmpty(value))
                    {
                        filterKey = _listIDFilters[i];  
                        filterValue = value;    
                        break;
                    }
                }
                if (filterKey!="")
                {
                    List<string> listFiltered = _db.ListEntryIDsFiltered(filterKey,filterValue);
                    responseString = JsonSerializer.Serialize(listFiltered);
                    response.ContentType = "application/json";
                    return;
                }

                    var list = _db.ListEntryIDs();
                responseString = JsonSerializer.Serialize(list);
                response.ContentType = "application/json";
                return;
            }

            if (request.Url.AbsolutePath.StartsWith(expectedPathForSingleResource))
            {
                // For /items/abc, Uri.Segments is ["/", "items/", "abc"], so index 2 holds the ID.
                // The list paths were handled above, so a third segment always exists here. A
                // deeper path such as /items/abc/x gives "abc/", which no POST-created ID has, so
                // it ends in 404.
                var entryId = request.Url.Segments[2];  
                var entry = _db.GetEntry(entryId);
                if (entry != null)
                {
                    entry = _jsonItemValidator.GetDataWithAllFields(entry);

                    responseString = entry;
                    response.ContentType = "application/json";
                    return;
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    responseString = "Entry not found.";
                    _logger.LogMessage(LoggerMod.Level.Error, "GET not found for ID " + entryId);
                    return;
                }
            }

            if (request.Url.AbsolutePath == "/")
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                responseString = "Endpoint not found.  Try: "+ request.Url.AbsoluteUri + _resourceName;
                return;
            }
            response.StatusCode = (int)HttpStatusCode.NotFound;
            responseString = "Endpoint not found.";
            _logger.LogMessage(LoggerMod.Level.Error, "GET Endpoint not found: " + request.Url.AbsolutePath);

        }
        /// <summary>
        /// Only /{resource} and /{resource}/ accept POST. The body is validated first; on failure
        /// the reply is 400 with the validator's message and example, and nothing is stored.
        /// </summary>
        private void ProcessRequestPost( HttpListenerContext context, ref string responseString, ref HttpListenerResponse response)
        {

            HttpListenerRequest request = context.Request;

            string expectedPathForPost = "/" + _resourceName;
            string expectedPathForPostWithSlash = "/" + _resourceName + "/";

            if (request.Url.AbsolutePath == expectedPathForPost 
                || request.Url.AbsolutePath == expectedPathForPostWithSlash)
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    string postData = reader.ReadToEnd();
                    string jsonErr = "";
                    if (!_jsonItemValidator.ValidateData(postData,out jsonErr))
                    {
                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                        responseString = "Unexpected json data POSTED.  " + jsonErr + ".  Valid example: " + _jsonItemValidator.GetValidExample();
                        _logger.LogMessage(LoggerMod.Level.Error, "POST failed, json validation.  Validation error message: " + jsonErr);
                        _logger.LogMessage(LoggerMod.Level.Error, "posted data: " + postData);
                        return;
                    }


                    // The ID comes from a new GUID, not from the body. It is returned as plain
                    // text, so the caller can address the entry at /{resource}/{id}.
                    var newEntryId = Guid.NewGuid().ToString();
                    postData = _jsonItemValidator.GetDataWithAllFields(postData);
                    _db.AddEntry(newEntryId, postData);
                    responseString = newEntryId; // Return the generated EntryID to the caller
                    response.ContentType = "text/plain";
                    _logger.LogMessage(LoggerMod.Level.Info, "POST created  new resource, ID: " + newEntryId);
                }
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                responseString = "Endpoint not found.";
                _logger.LogMessage(LoggerMod.Level.Error, "POST Endpoint not found: " + request.Url.AbsolutePath);

            }
        }

        /// <summary>
        /// Validation runs before the lookup, so an invalid body for an unknown ID gives 400, not
        /// 404. A valid body, once its fields are completed, replaces the stored JSON entirely, and
        /// a ModifyEntry result of 0 rows becomes a 404.
        /// </summary>
        private void ProcessRequestPut(HttpListenerContext context, ref string responseString, ref HttpListenerResponse response)
        {

            HttpListenerRequest request = context.Request;

           
            string expectedPathForPut = "/" + _resourceName + "/";

            // Segments.Length > 2 rejects /{resource}/ on its own, which has no ID segment.
            if (request.Url.AbsolutePath.StartsWith(expectedPathForPut) && request.Url.Segments.Length > 2)
            {
                var entryId = request.Url.Segments[2];
                using (var reader = new StreamReader(request.InputStream))
                {
                    string newData = reader.ReadToEnd();
                    string errorMessageJson = "";
                    if (!_jsonItemValidator.ValidateData(newData,out errorMessageJson))
                    {

                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                        responseString = "Unexpected json data for PUT.  " + errorMessageJson + ".  Valid example: " + _jsonItemValidator.GetValidExample();
                        _logger.LogMessage(LoggerMod.Level.Error, "PUT failed, json validation.  Validation error message: " + errorMessageJson);
                        _logger.LogMessage(LoggerMod.Level.Error, "PUT data: " + newData);
                        return;
                    }
                    newData = _jsonItemValidator.GetDataWithAllFields(newData);
                    if (_db.ModifyEntry(entryId, newData) == 0)
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        responseString = "Entry not found.";
                        _logger.LogMessage(LoggerMod.Level.Error, "PUT not found for ID " + entryId);
                        return;
                    }
                    responseString = "Modified " + entryId;
                    response.ContentType = "text/plain";
                    _logger.LogMessage(LoggerMod.Level.Info, "PUT modified resource, ID: " + entryId); 
                }
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                responseString = "Endpoint not found.";
                _logger.LogMessage(LoggerMod.Level.Error, "PUT Endpoint not found: " + request.Url.AbsolutePath);
            }
        }
        private void ProcessRequestDelete(HttpListenerContext context, ref string responseString, ref HttpListenerResponse response)
        {

            HttpListenerRequest request = context.Request;
            string expectedPathForDelete = "/" + _resourceName + "/";

            if (request.Url.AbsolutePath.StartsWith(expectedPathForDelete) && request.Url.Segments.Length > 2)
            {
                // DeleteEntry raises no error for an unknown ID, so that case still answers "Entry
                // deleted." Only an exception from the database reaches the 404 below.
                var entryId = request.Url.Segments[2];
                try
                {
                    _db.DeleteEntry(entryId);
                    responseString = "Entry deleted.";
                    response.ContentType = "text/plain";
                    _logger.LogMessage(LoggerMod.Level.Info, "DELETE item " + entryId);
                }
                catch (Exception ex) {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    responseString = "Failed to delete item: " + entryId;
                    _logger.LogMessage(LoggerMod.Level.Error, "Failed to delete ID: " + entryId);
                    _logger.LogMessage(LoggerMod.Level.Error, ex.Message);
                }
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                responseString = "Endpoint not found.";
                _logger.LogMessage(LoggerMod.Level.Error, "Delete endpoint not found: " + request.Url.AbsolutePath);
            }
        }

        /// <summary>
        /// Every reply goes through here: the handlers only set status, content type and body text,
        /// and this method encodes the text as UTF-8 and writes it. Any exception from a handler
        /// becomes a 500 carrying its message. The status stays at the default 200 when no handler
        /// changed it.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var responseString = "";

          

            try
            {
                // LoggerMod writes Detail the same way as Info, and in container mode as an [INFO]
                // console line.
                _logger.LogMessage(LoggerMod.Level.Detail, "http call, " + request.HttpMethod.ToString() + ", " + request.Url.AbsolutePath);

                //-------------------------------
                // get
                //-------------------------------
                if (request.HttpMethod == "GET")
                {
                    ProcessRequestGet(context,ref responseString,ref response);
                }
                //-------------------------------
                // Create
                //-------------------------------
                else if (request.HttpMethod == "POST")
                {
                    ProcessRequestPost(context, ref responseString,ref response);   
                }
                //-------------------------------
                // modify
                //-------------------------------
                else if (request.HttpMethod == "PUT")
                {
                    ProcessRequestPut(context, ref responseString, ref response);
                }
                //-------------------------------
                // delete
                //-------------------------------
                else if (request.HttpMethod == "DELETE")
                {
                    ProcessRequestDelete(context, ref responseString, ref response);

                }
                else
                {

                    // Unsupported HTTP method
                    response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                    responseString = "Method not allowed.";
                    _logger.LogMessage(LoggerMod.Level.Error, "Method not allowed: path " + request.Url.AbsolutePath + ", method: " + request.HttpMethod);
             
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("exception, "+ request.HttpMethod + ", " + request.Url.AbsolutePath.ToString());
                Console.WriteLine( ex.Message);
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                responseString = "Unexpected error: "+ ex.Message;
                _logger.LogMessage(LoggerMod.Level.Error, ex.Message);
                _logger.LogMessage(LoggerMod.Level.Error, ex.StackTrace);
            }

            //-------------------------------
            //send response and close out
            //-------------------------------
            _logger.LogMessage(LoggerMod.Level.Detail, "httpResponse: " + responseString);
            // ContentLength64 must be set before the first write to the output stream. It is taken
            // from the encoded buffer, not from the string length, because "é", for example, is
            // one char but two bytes.
            var buffer = Encoding.UTF8.GetBytes(responseString);
            try
            {
                response.ContentLength64 = buffer.Length;
                using (var output = response.OutputStream)
                {
                    output.Write(buffer, 0, buffer.Length);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // the client went away before the response was written; the server goes on
                _logger.LogMessage(LoggerMod.Level.Error, "Failed to send the response: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop ends listening and Close releases the listener. This is the way to end Start's
        /// loop, whose pending GetContext call then fails with an exception.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
