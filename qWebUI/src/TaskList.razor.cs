using Microsoft.AspNetCore.Components;
using Newtonsoft.Json;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using static System.Net.WebRequestMethods;

namespace qWebUI
{
    public partial class TaskList : Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}
