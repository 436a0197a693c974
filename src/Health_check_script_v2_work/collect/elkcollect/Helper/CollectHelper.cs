using System.Dynamic;
using Npgsql;
using Microsoft.CSharp.RuntimeBinder;
using Nest;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
    }
}
