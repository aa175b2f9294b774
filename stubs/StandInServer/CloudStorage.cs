// STAND-IN, not the real service: the cloud-drive storage part of StandInServer, a small working replacement.
// Nodes are kept as <data>/nodes/<id>.json and file bytes as <data>/content/<id>; MD5, quota and usage are
// computed from what is stored (trashed files no longer count). Optional files in the data folder:
// limits.json {"quota": bytes, "pageSize": n} (defaults 5 GiB and 200) and campaign.json (the object that
// account/splash answers; without it there is no campaign). Metadata calls come to /drive/v1/, content calls to
// /content/v1/; a file upload is multipart/form-data with a part named "metadata" (the node as JSON) and one
// other part holding the bytes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolraBex.StandIn
{
    public sealed partial class StandInServer
    {
        private const string Available = "AVAILABLE", Trashed = "TRASH", Folder = "FOLDER", FileKind = "FILE";
        private static readonly string[] FilterFields = { "kind", "isRoot", "name", "parents", "status" };

        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private long _quota = 5L << 30;
        private int _pageSize = 200;
        private string _termsOfUse;

        private string NodeFolder { get { return Path.Combine(DataFolder, "nodes"); } }
        private string ContentFolder { get { return Path.Combine(DataFolder, "content"); } }

        private void LoadStorage()
        {
            Directory.CreateDirectory(NodeFolder);
            Directory.CreateDirectory(ContentFolder);
            foreach (var file in Directory.GetFiles(NodeFolder, "*.json"))
            {
                var node = JsonConvert.DeserializeObject<Node>(File.ReadAllText(file), JsonSettings);
                _nodes[node.id] = node;
            }
            if (!_nodes.Values.Any(n => n.isRoot))
            {
                var now = DateTime.UtcNow;
                SaveNode(new Node { id = NewId(), kind = Folder, isRoot = true, status = Available, createdDate = now, modifiedDate = now, version = 1 });
            }
            var limits = Load<JObject>("limits.json");
            if (limits != null)
            {
                _quota = (long?)limits["quota"] ?? _quota;
                _pageSize = (int?)limits["pageSize"] ?? _pageSize;
            }
            _termsOfUse = (string)Load<JObject>("account.json")?["termsOfUse"];
        }

        private Reply Storage(HttpListenerRequest request, string path, byte[] body, bool contentHost)
        {
            lock (_gate)
            {
                if (!IsSignedIn(request))
                    return Json(401, new { code = "UNAUTHORIZED", message = "the access token is missing or not valid" });
                var method = request.HttpMethod;
                var query = request.QueryString;
                var parts = path.Split('/');
                var node = parts.Length > 1 && (parts[0] == "nodes" || parts[0] == "trash") ? Find(parts[1]) : null;
                if (parts.Length > 1 && node == null && (parts[0] == "nodes" || parts[0] == "trash"))
                    return StorageError(404, "NOT_FOUND", "no node " + parts[1]);

                if (!contentHost)
                {
                    switch (method + " " + path)
                    {
                        // This answer is the same for every account: customerExists is always
                        // true, and the country and retail address are fixed. The service this
                        // imitates answers for the signed-in customer.
                        case "GET account/endpoint":
                            return Json(200, new
                            {
                                customerExists = true,
                                metadataUrl = new Uri(BaseUri, "drive/v1/"),
                                contentUrl = new Uri(BaseUri, "content/v1/"),
                                countryAtSignup = "US",
                                retailUrl = "www.example.com",
                            });
                        case "GET account/info":
                            return Json(200, new { termsOfUse = _termsOfUse, status = "ACTIVE" });
                        case "POST account":
                            _termsOfUse = (string)ParseJson(body)["termsOfUse"];
                            Save("account.json", new { termsOfUse = _termsOfUse });
                            return Json(200, new { });
                        case "GET account/quota":
                            return Json(200, new { quota = _quota, available = Math.Max(0, _quota - Used()), lastCalculated = DateTime.UtcNow, benefits = new object[0] });
                        case "GET account/usage":
                            return Usage();
                        case "GET account/benefits":
                        case "GET features/available":
                            return Json(200, new { benefits = new object[0], count = 0 });
                        case "GET account/splash":
                            return Json(200, (object)Load<JObject>("campaign.json") ?? new { });
                        case "GET nodes":
                            return List(n => true, query);
                        case "POST nodes":
                            var folder = ParseJson(body);
                            return (string)folder["kind"] == Folder
                                ? AddNode(folder, Folder, null)
                                : StorageError(400, "INVALID_INPUT", "only folders are made here; files go to the content URL");
                        case "POST bulk/nodes/purge":
                            return Purge(ParseJson(body), query["recurse"]);
                    }
                    if (parts.Length == 2 && parts[0] == "nodes" && method == "GET")
                        return Json(200, node);
                    if (parts.Length == 2 && parts[0] == "nodes" && method == "PATCH")
                        return Update(node, ParseJson(body));
                    if (parts.Length == 3 && parts[0] == "nodes" && parts[2] == "children" && method == "GET")
                        return List(n => n.parents.Contains(node.id), query);
                    if (parts.Length == 2 && parts[0] == "trash" && method == "PUT")
                        return Trash(node);
                }
                else
                {
                    if (method == "POST" && path == "nodes")
                        return Upload(request.ContentType, body, null);
                    if (parts.Length == 3 && parts[0] == "nodes" && parts[2] == "content" && method == "GET")
                        return node.kind == FileKind
                            ? new Reply(200, File.ReadAllBytes(Path.Combine(ContentFolder, node.id)), "application/octet-stream")
                            : StorageError(400, "INVALID_INPUT", "a folder has no content");
                    if (parts.Length == 3 && parts[0] == "nodes" && parts[2] == "content" && method == "PUT")
                        return Upload(request.ContentType, body, node);
                }
                return StorageError(404, "NOT_FOUND", "not served: " + method + " " + path);
            }
        }

        private Reply List(Func<Node, bool> scope, NameValueCollection query)
        {
            Func<Node, bool> filter;
            try
            {
                filter = Filter(query["filters"]);
            }
            catch (FormatException e)
            {
                return StorageError(400, "INVALID_INPUT", e.Message);
            }
            var all = _nodes.Values.Where(n => scope(n) && filter(n)).OrderBy(n => n.id, StringComparer.Ordinal).ToList();
            int start = 0;
            if (!string.IsNullOrEmpty(query["startToken"]) && !int.TryParse(query["startToken"], out start))
                return StorageError(400, "INVALID_INPUT", "bad startToken");
            long limit;
            long.TryParse(query["limit"], out limit);
            int size = limit > 0 && limit < _pageSize ? (int)limit : _pageSize;
            var next = start + size < all.Count ? (start + size).ToString() : null;
            return Json(200, new { count = all.Count, data = all.Skip(start).Take(size), nextToken = next });
        }

        /// <summary>"field:value" terms joined by AND; without a status term only available nodes match.</summary>
        private static Func<Node, bool> Filter(string filters)
        {
            var terms = string.IsNullOrWhiteSpace(filters)
                ? new string[0][]
                : Regex.Split(filters.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase).Select(t => t.Split(new[] { ':' }, 2).Select(s => s.Trim()).ToArray()).ToArray();
            if (terms.Any(t => t.Length != 2 || !FilterFields.Contains(t[0])))
                throw new FormatException("filter not served: " + filters);
            bool byStatus = terms.Any(t => t[0] == "status");
            return n => (byStatus || n.status == Available) && terms.All(t => Matches(n, t[0], t[1]));
        }

        private static bool Matches(Node node, string field, string value)
        {
            switch (field)
            {
                case "kind":
                    return string.Equals(node.kind, value, StringComparison.OrdinalIgnoreCase);
                case "isRoot":
                    return string.Equals(node.isRoot.ToString(), value, StringComparison.OrdinalIgnoreCase);
                case "name":
                    return string.Equals(node.name, value, StringComparison.OrdinalIgnoreCase);
                case "parents":
                    return node.parents.Contains(value);
                default:
                    return string.Equals(node.status, value, StringComparison.OrdinalIgnoreCase);
            }
        }

        private Reply AddNode(JObject metadata, string kind, byte[] bytes)
        {
            var name = (string)metadata["name"];
            var parentId = (string)(metadata["parents"] as JArray)?.FirstOrDefault();
            var parent = parentId == null ? null : Find(parentId);
            if (string.IsNullOrEmpty(name) || parent == null || parent.kind != Folder || parent.status != Available)
                return StorageError(400, "INVALID_INPUT", "a name and an available parent folder are needed");
            var taken = Taken(parentId, name);
            if (taken != null)
                return Conflict(name, parentId, taken);
            if (bytes != null)
            {
                var refused = RefuseContent(metadata, bytes, 0);
                if (refused != null)
                    return refused;
            }
            var now = DateTime.UtcNow;
            var node = new Node
            {
                id = NewId(),
                name = name,
                kind = kind,
                parents = { parentId },
                status = Available,
                createdDate = now,
                modifiedDate = now,
                version = 1,
                createdBy = (string)metadata["createdBy"],
                description = (string)metadata["description"],
                labels = metadata["labels"]?.ToObject<List<string>>(),
                properties = metadata["properties"]?.ToObject<Dictionary<string, Dictionary<string, string>>>(),
            };
            if (bytes != null)
                StoreContent(node, bytes, (string)metadata.SelectToken("contentProperties.contentType"));
            SaveNode(node);
            return Json(201, node);
        }

        private Reply Upload(string contentType, byte[] body, Node existing)
        {
            JObject metadata;
            byte[] bytes;
            if (!ReadMultipart(contentType, body, out metadata, out bytes) || (existing == null && metadata == null))
                return StorageError(400, "INVALID_INPUT", "expected multipart/form-data with a \"metadata\" part and a content part");
            if (existing == null)
                return (string)metadata["kind"] == FileKind
                    ? AddNode(metadata, FileKind, bytes)
                    : StorageError(400, "INVALID_INPUT", "only files are uploaded here; folders go to the metadata URL");
            if (existing.kind != FileKind)
                return StorageError(400, "INVALID_INPUT", "only a file has content");
            var refused = RefuseContent(metadata, bytes, existing.status == Available ? existing.contentProperties.size : 0);
            if (refused != null)
                return refused;
            existing.version++;
            existing.modifiedDate = DateTime.UtcNow;
            StoreContent(existing, bytes, existing.contentProperties.contentType);
            SaveNode(existing);
            return Json(200, existing);
        }

        private Reply RefuseContent(JObject metadata, byte[] bytes, long replacedSize)
        {
            if (Used() - replacedSize + bytes.Length > _quota)
                return StorageError(403, "INSUFFICIENT_STORAGE", "File size exceeds account allowance");
            var claimed = (string)metadata?["md5"] ?? (string)metadata?.SelectToken("contentProperties.md5");
            if (claimed != null && !string.Equals(claimed, Md5(bytes), StringComparison.OrdinalIgnoreCase))
                return StorageError(400, "MD5_MISMATCH", "the md5 given is not the md5 of the bytes received");
            return null;
        }

        private void StoreContent(Node node, byte[] bytes, string contentType)
        {
            File.WriteAllBytes(Path.Combine(ContentFolder, node.id), bytes);
            node.contentProperties = new ContentProperties
            {
                md5 = Md5(bytes),
                size = bytes.Length,
                contentType = contentType ?? "application/octet-stream",
                extension = Path.GetExtension(node.name).TrimStart('.').ToLowerInvariant(),
                version = node.version,
            };
        }

        private Reply Update(Node node, JObject changes)
        {
            var name = (string)changes["name"];
            if (name != null && name != node.name)
            {
                if (node.isRoot)
                    return StorageError(400, "INVALID_INPUT", "the root has no name");
                var taken = Taken(node.parents[0], name);
                if (taken != null && taken != node)
                    return Conflict(name, node.parents[0], taken);
                node.name = name;
            }
            if (changes["description"]?.Type == JTokenType.String)
                node.description = (string)changes["description"];
            if (changes["labels"] is JArray labels)
                node.labels = labels.ToObject<List<string>>();
            if (changes["properties"] is JObject properties)
                node.properties = properties.ToObject<Dictionary<string, Dictionary<string, string>>>();
            node.version++;
            node.modifiedDate = DateTime.UtcNow;
            SaveNode(node);
            return Json(200, node);
        }

        private Reply Trash(Node node)
        {
            if (node.isRoot)
                return StorageError(400, "INVALID_INPUT", "the root can't be trashed");
            node.status = Trashed;
            node.exclusivelyTrashed = true;
            node.modifiedDate = DateTime.UtcNow;
            SaveNode(node);
            foreach (var inside in Descendants(node).Where(n => n.status == Available).ToList())
            {
                inside.status = Trashed;
                inside.recursivelyTrashed = true;
                SaveNode(inside);
            }
            return Json(200, node);
        }

        private Reply Purge(JObject body, string recurse)
        {
            var nodes = (body["nodeIds"]?.ToObject<List<string>>() ?? new List<string>()).Select(Find).ToList();
            if (nodes.Any(n => n == null || n.isRoot))
                return StorageError(400, "INVALID_INPUT", "unknown node or the root in nodeIds");
            bool deep;
            bool.TryParse(recurse, out deep);
            if (!deep && nodes.Any(n => Descendants(n).Any()))
                return StorageError(400, "INVALID_INPUT", "a folder that isn't empty is purged only with recurse=true");
            foreach (var gone in nodes.SelectMany(n => new[] { n }.Concat(Descendants(n))).Distinct().ToList())
            {
                _nodes.Remove(gone.id);
                File.Delete(Path.Combine(NodeFolder, gone.id + ".json"));
                File.Delete(Path.Combine(ContentFolder, gone.id));
            }
            return Json(200, new { });
        }

        private Reply Usage()
        {
            Func<string, object> usage = category =>
            {
                var files = AvailableFiles().Where(f => Category(f.name) == category).ToList();
                var counted = new { bytes = files.Sum(f => f.contentProperties.size), count = (long)files.Count };
                return new { billable = counted, total = counted };
            };
            return Json(200, new { lastCalculated = DateTime.UtcNow, doc = usage("doc"), other = usage("other"), photo = usage("photo"), video = usage("video") });
        }

        private static string Category(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": case ".tif": case ".tiff": case ".heic":
                    return "photo";
                case ".mp4": case ".mov": case ".avi": case ".wmv": case ".mkv": case ".m4v":
                    return "video";
                case ".pdf": case ".txt": case ".rtf": case ".doc": case ".docx": case ".xls": case ".xlsx": case ".ppt": case ".pptx":
                    return "doc";
                default:
                    return "other";
            }
        }

        private IEnumerable<Node> AvailableFiles()
        {
            return _nodes.Values.Where(n => n.kind == FileKind && n.status == Available);
        }

        private long Used()
        {
            return AvailableFiles().Sum(n => n.contentProperties.size);
        }

        private Node Find(string id)
        {
            Node node;
            return _nodes.TryGetValue(id, out node) ? node : null;
        }

        private Node Taken(string parentId, string name)
        {
            return _nodes.Values.FirstOrDefault(n => n.status == Available && n.parents.Contains(parentId)
                && string.Equals(n.name, name, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<Node> Descendants(Node node)
        {
            foreach (var child in _nodes.Values.Where(n => n.parents.Contains(node.id)).ToList())
            {
                yield return child;
                foreach (var below in Descendants(child))
                    yield return below;
            }
        }

        private void SaveNode(Node node)
        {
            _nodes[node.id] = node;
            File.WriteAllText(Path.Combine(NodeFolder, node.id + ".json"), JsonConvert.SerializeObject(node, JsonSettings));
        }

        private static Reply Conflict(string name, string parentId, Node taken)
        {
            return Json(409, new { code = "NAME_ALREADY_EXISTS", message = "a node named " + name + " is already in " + parentId, info = new { nodeId = taken.id } });
        }

        private static Reply StorageError(int status, string code, string message)
        {
            return Json(status, new { code, message });
        }

        private static JObject ParseJson(byte[] body)
        {
            return body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Splits a multipart/form-data body: the part named "metadata" is JSON, the first other part the bytes.</summary>
        private static bool ReadMultipart(string contentType, byte[] body, out JObject metadata, out byte[] content)
        {
            metadata = null;
            content = null;
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success)
                return false;
            var first = Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value);
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups[1].Value);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int at = IndexOf(body, first, 0);
            int start = at < 0 ? -1 : at + first.Length;
            while (start >= 0 && !(start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-'))
            {
                int dataStart = IndexOf(body, headerEnd, start);
                int next = dataStart < 0 ? -1 : IndexOf(body, delimiter, dataStart + 4);
                if (next < 0)
                    return false;
                var headers = Encoding.UTF8.GetString(body, start, dataStart - start);
                var data = new byte[next - dataStart - 4];
                Buffer.BlockCopy(body, dataStart + 4, data, 0, data.Length);
                if (Regex.Match(headers, "(?<![a-zA-Z])name=\"?([^\";\r\n]+)").Groups[1].Value == "metadata")
                    metadata = JObject.Parse(Encoding.UTF8.GetString(data));
                else if (content == null)
                    content = data;
                start = next + delimiter.Length;
            }
            return content != null;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                    j++;
                if (j == needle.Length)
                    return i;
            }
            return -1;
        }

        private sealed class Node
        {
            public string id { get; set; }
            public string name { get; set; }
            public string kind { get; set; }
            public bool isRoot { get; set; }
            public List<string> parents { get; set; } = new List<string>();
            public string status { get; set; }
            public DateTime createdDate { get; set; }
            public DateTime modifiedDate { get; set; }
            public long version { get; set; }
            public string createdBy { get; set; }
            public string description { get; set; }
            public List<string> labels { get; set; }
            public Dictionary<string, Dictionary<string, string>> properties { get; set; }
            public ContentProperties contentProperties { get; set; }
            public bool exclusivelyTrashed { get; set; }
            public bool recursivelyTrashed { get; set; }
        }

        private sealed class ContentProperties
        {
            public string md5 { get; set; }
            public long size { get; set; }
            public string contentType { get; set; }
            public string extension { get; set; }
            public long version { get; set; }
        }
    }
}
