using System.Collections.Immutable;
using Varsity.Debugging;
using Varsity.BrisaTec.Games.Types;
using BrisaTec.Services.Models;
using BrisaTec.DataTypes;
using Varsity.Caching;
using Varsity;

namespace BrisaTec.Services
{
}
