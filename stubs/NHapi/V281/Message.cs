/* Stand-in for NHapi's V2.8.1 ADT_A01 message (not the real library): the parent a segment is built under. */
using NHapi.Base.Model;

namespace NHapi.Model.V281.Message;

public sealed class ADT_A01 : IGroup
{
    public string Version => "2.8.1";
}
