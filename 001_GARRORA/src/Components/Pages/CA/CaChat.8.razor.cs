using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;

namespace GARRORA.Components.Pages.CA;

[Route("/ca/chat")]
[Route("/messages")]
public partial class CaChat : ComponentBase, IDisposable
{
}
