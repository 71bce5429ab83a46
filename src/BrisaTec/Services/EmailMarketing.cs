using System.Collections.Immutable;
using BrisaTec;
using BrisaTec.Debugging;
using BrisaTec.Serialization;
using Varsity.Caching;
using BrisaTec.Services.Models;
using Varsity.Localization;
using Varsity.Email;

namespace BrisaTec.Services
{
}
