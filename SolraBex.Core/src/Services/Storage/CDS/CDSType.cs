/*
 * Kinds of storage node: root, directory, file or asset, with None first.
 */
namespace SolraBex.Services.Storage.CDS
{
    public enum CDSType
    {
        None,
        Root,
        Directory,
        File,
        Asset,
    };
}
