/*
 * Runs CDSService against a StandInServer that serves a fresh temporary directory, and checks the
 * replies that the program's callers depend on. Each test signs in through SignInAsync first. Most
 * tests then make nodes by posting straight to the endpoint the service resolved, so the service
 * reads data it did not write itself. The constructor's order matters: the limits file and the log
 * sink come first, then the server, then the configuration scope, then the settings that point at
 * the server. Dispose undoes all of this in reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.CDS;
using SolraBex.StandIn;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// CDSService against the stand-in, built and signed in as CloudDriveApplication and LoginModel do it.
    /// </summary>
    public class CDSServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory and its
        /// own server files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SolraBexCDSTests", Guid.NewGuid().ToString("N"));
        private readonly StandInServer _server;
        private readonly IDisposable _scope;
        private readonly PandaAuthenticationService _panda;
        private readonly PandaAuthenticatedHttpClientProvider _clients;
        private readonly CDSService _service;
        /// <summary>
        /// These are read before any test signs in, so Dispose can write back the values that were
        /// there before.
        /// </summary>
        private readonly string _domain = UserInfo.Domain, _country = UserInfo.AuthCountry;

        public CDSServiceTests()
        {
            Directory.CreateDirectory(_dir);
            // This is written before the server starts over the same directory. A page size of 2
            // is what makes the paging tests below need more than one request.
            File.WriteAllText(Path.Combine(_dir, "limits.json"), "{\"pageSize\": 2}");
            LogManager.Attach(SolraBex.EventBus.EventStream.Observer); // the program's bus: static loggers keep the sink they first get
            _server = StandInServer.Start(_dir);
            // The scope is opened before StandInSettings.Use and disposed in Dispose, so any
            // configuration a test adds lasts only for that test.
            _scope = ConfigurableManager.Initialize(false);
            StandInSettings.Use(_server, _dir);

            // One detector is shared by the client provider, the Panda retry handler and the
            // service. One Panda service feeds both CDSAuthentication and _clients, so the login
            // done in SignInAsync also signs the requests that SeedAsync sends.
            var detector = new NetworkDetector();
            var httpClient = new HttpClientProvider(detector);
            _panda = new PandaAuthenticationService(new HttpPandaService(httpClient, new PandaRetryHandler(detector)));
            _clients = new PandaAuthenticatedHttpClientProvider(httpClient, _panda);
            _service = new CDSService(new CDSAuthentication(_panda), _clients, CancellationToken.None, detector);
        }

        public void Dispose()
        {
            // The account check sets these process-wide; other tests read them.
            UserInfo.Domain = _domain;
            UserInfo.AuthCountry = _country;
            // The scope goes first and the server next. The directory is deleted last, once
            // nothing is serving from it.
            _scope.Dispose();
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Reset runs after the login so that ValidateAccount resolves the account again instead of
        /// reusing an earlier result. The returned domain is empty when the check fails, as the
        /// last test shows.
        /// </summary>
        private async Task<string> SignInAsync()
        {
            var login = await _panda.LoginAsync(new LoginCredentials("user@example.com", "secret"), CancellationToken.None);
            Assert.Equal(RequestStatus.Success, login.StatusCode);
            _service.Reset();
            return await _service.ValidateAccount(CancellationToken.None);
        }

        /// <summary>Makes nodes the way the stand-in's own clients do, for the calls that read them.</summary>
        private async Task<JObject> SeedAsync(bool content, HttpContent body)
        {
            // The service resolves the endpoint itself, so seeded nodes land on the same metadata
            // or content URL that the service later reads.
            var endpoint = (await _service.EndpointResponse()).Content;
            var client = _clients.GetAuthenticatedHttpClient(content ? endpoint.contentUrl : endpoint.metadataUrl);
            // The relative "nodes" path resolves against the endpoint URL, which ends in a slash
            // (drive/v1/ for metadata).
            var response = await client.PostAsync("nodes", body);
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private Task<JObject> SeedFolderAsync(string name, string parent)
        {
            // A folder is created on the metadata endpoint with one parent id, so it becomes a
            // child of that node.
            return SeedAsync(false, new StringContent(new JObject { ["name"] = name, ["kind"] = "FOLDER", ["parents"] = new JArray(parent) }.ToString()));
        }

        private Task<JObject> SeedFileAsync(string name, string parent, byte[] bytes)
        {
            // A file goes to the content endpoint as multipart form data: a "metadata" JSON part,
            // and a "content" part that carries the bytes under the file name.
            var body = new MultipartFormDataContent();
            body.Add(new StringContent(new JObject { ["name"] = name, ["kind"] = "FILE", ["parents"] = new JArray(parent) }.ToString()), "metadata");
            body.Add(new ByteArrayContent(bytes), "content", name);
            return SeedAsync(true, body);
        }

        private async Task<string> RootIdAsync()
        {
            // Single throws unless the root query returns exactly one node, so a test built on
            // this fails at once if there is no root or more than one.
            return (await _service.GetRootNode()).Content.data.Single().id;
        }

        [Fact]
        public async Task AccountEndpointIsResolvedAndTheAccountSetUp()
        {
            Assert.Equal("example.com", await SignInAsync());

            var endpoint = await _service.EndpointResponse();
            Assert.Equal(RequestStatus.Success, endpoint.Status);
            // The metadata URL is drive/v1/ under the server's base URI, which is the same path
            // the last test points the configuration back to.
            Assert.Equal(new Uri(_server.BaseUri, "drive/v1/"), endpoint.Content.metadataUrl);
            Assert.Equal("US", UserInfo.AuthCountry);
            Assert.True(await _service.IsValidAccount());
            Assert.Equal("1.0.0", (await _service.GetAccountInfo()).Content.termsOfUse);
        }

        [Fact]
        public async Task BenefitsAreListed()
        {
            await SignInAsync();

            // The account call takes an argument (null here) and the feature call takes none; a
            // new account has no entries in either.
            var account = await _service.GetAvailableBenefitsAsync(null);
            var features = await _service.GetAvailableBenefits();

            Assert.Equal(RequestStatus.Success, account.Status);
            Assert.Empty(account.Content.benefits);
            Assert.Equal(RequestStatus.Success, features.Status);
            Assert.Equal(0, features.Content.count);
        }

        [Fact]
        public async Task RootNodeIsTheOneRootFolder()
        {
            await SignInAsync();

            var root = await _service.GetRootNode();

            Assert.Equal(1, root.Content.count);
            Assert.True(root.Content.data[0].isRoot);
            Assert.Equal(CDSService.KindFolder, root.Content.data[0].kind);
            Assert.Empty(root.Content.data[0].parents);
        }

        [Fact]
        public async Task ChildrenAreGatheredPageByPage()
        {
            await SignInAsync();
            var root = await RootIdAsync();
            foreach (var name in new[] { "a", "b", "c", "d", "e" })
            {
                await SeedFolderAsync(name, root);
            }

            // The stand-in gives two nodes a page.
            var children = await _service.ListChildren(root);

            // Five folders at two a page take three requests (2, 2, 1). A count of 5 shows that
            // ListChildren follows every page. The names are sorted because the test does not
            // check their order.
            Assert.Equal(RequestStatus.Success, children.Status);
            Assert.Equal(5, children.Content.count);
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, children.Content.data.Select(n => n.name).OrderBy(n => n));
        }

        [Fact]
        public async Task FilesAreCountedFromTheFirstPageOnly()
        {
            await SignInAsync();
            var root = await RootIdAsync();
            await SeedFolderAsync("folder", root);
            for (int i = 0; i < 3; i++)
            {
                await SeedFileAsync("f" + i, root, new byte[] { (byte)i });
            }

            // As CDSStorageService.GetFileTotalAsync asks for it.
            var count = await _service.ListNodes("kind:FILE", 1, null, true);

            // The extra folder must not be counted. The count holds all three files, while data
            // holds the single node asked for.
            Assert.Equal(3, count.Content.count);
            Assert.Single(count.Content.data);
        }

        [Fact]
        public async Task AFileWhoseMD5IsNotYetKnownIsUploaded()
        {
            await SignInAsync();
            var local = Path.Combine(_dir, "plain.txt");
            File.WriteAllText(local, "plain");
            // Not transferred yet, so the item has no MD5.
            var item = new UploadItem(new FileUploadItem(new QueueFileUpload(local, _dir, "plain.txt", 5, null), "", _dir, "plain.txt", null, CancellationToken.None, _ => true));

            // The item was built with no MD5, yet the node is posted. Its size of 5 is the byte
            // length of "plain".
            var posted = await _service.PostNode(item, _service.FriendlyName, item.PathRemote, new List<string> { await RootIdAsync() }, null, null);

            Assert.Equal(RequestStatus.Success, posted.Status);
            Assert.Equal(5, posted.Content.node.Size);
        }

        [Fact]
        public async Task TrashedNodeLeavesItsFolder()
        {
            await SignInAsync();
            var root = await RootIdAsync();
            var folder = await SeedFolderAsync("old", root);

            var trashed = await _service.Trash((string)folder["id"], true);

            Assert.Equal(RequestStatus.Success, trashed.Status);
            Assert.Equal("TRASH", trashed.Content.status);
            // Listing the root again no longer returns the trashed folder.
            Assert.Empty((await _service.ListChildren(root)).Content.data);
        }

        [Fact]
        public async Task UnknownNodeIsFatalWithItsStatusCode()
        {
            await SignInAsync();

            var node = await _service.GetNode("missing", null);

            // A 404 comes back as Fatal with no content, and the HTTP status is kept on the
            // response.
            Assert.Equal(RequestStatus.Fatal, node.Status);
            Assert.Equal(HttpStatusCode.NotFound, node.OriginalResponseStatusCode);
            Assert.Null(node.Content);
        }

        [Fact]
        public async Task FailedAccountCheckAnswersTheWaitingCallsUnauthorizedUntilReset()
        {
            // A memory source added on top moves the CDS base URI to a path the server does not
            // serve, so resolving the endpoint fails as Fatal.
            var settings = new MemoryConfigurationSource();
            ConfigurableManager.AddSource(settings);
            settings.SetValue(CDSConfiguration.CDSExternalBaseUri, new JValue(new Uri(_server.BaseUri, "nowhere/").ToString()));
            await _panda.LoginAsync(new LoginCredentials("user@example.com", "secret"), CancellationToken.None);
            Assert.Equal(RequestStatus.Fatal, (await _service.EndpointResponseResolve()).Status);
            // This call is started before the account check and not awaited. After the failed
            // ValidateAccount it ends as Unauthorized rather than being sent.
            var waiting = _service.GetQuota(null);

            Assert.Equal(string.Empty, await _service.ValidateAccount(CancellationToken.None));
            Assert.Equal(RequestStatus.Unauthorized, (await waiting).Status);

            // Once the URI points back at drive/v1/ and SignInAsync calls Reset, the account
            // validates again and the same call succeeds.
            settings.SetValue(CDSConfiguration.CDSExternalBaseUri, new JValue(new Uri(_server.BaseUri, "drive/v1/").ToString()));
            Assert.Equal("example.com", await SignInAsync());
            Assert.Equal(RequestStatus.Success, (await _service.GetQuota(null)).Status);
        }
    }
}
