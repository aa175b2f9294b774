/*
 * Drains every page of a CDS list query into one response, and declares the request-parameter and
 * response shapes that the CDS calls exchange. PerformListOperation sends the first request
 * through the shared retry handler and then loops. Each successful page's data items go into one
 * list. The page's nextToken is copied into the caller's list parameters, the HTTP message is
 * rebuilt with ModifyListRequest, and the request is sent again. This repeats until a page has no
 * token, a page fails, or shortCircuit stops after the first page. Request classes share customer,
 * eTag and application fields through CDSStandardRequestParameters; response classes mirror the
 * response bodies, with many empty subclasses that only give each call its own type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using SolraBex.Services.Backoff;
using SolraBex.Services.ErrorHandling;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using ReactiveUI;
using Platform.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace SolraBex.Services.CDS
{
    #region CDS Service

    public partial class CDSService
    {

        #region List API

        /// <summary>
        /// Returns one CDSStandardListResponse holding every item fetched, with the server-reported
        /// total as count and no nextToken. Status and HTTP code come from the last response
        /// received, so a failure on page three yields a failure status alongside the items from
        /// pages one and two. Example: pages of 200, 200 and 50 items with count 450 give 450 items
        /// and count 450; with shortCircuit set, only the first 200 items are returned, but count
        /// is still 450. standardListRequest is changed in place, and its startToken ends as the
        /// last token followed.
        /// </summary>
        public async Task<CDSResponse<CDSStandardListResponse>> PerformListOperation(HttpClient authenticatedHttpClient, HttpRequestMessage httpRequestMessage, CDSStandardListRequestParameters standardListRequest, CancellationToken? cancellationTokenGlobalNullable, CancellationToken? cancellationTokenLocalNullable, bool shortCircuit = false)
        {
            // Holds the most recent page's response. Each retry attempt reassigns it, so after a
            // retry loop it is the last attempt's outcome.
            CDSResponse<CDSStandardListResponse> response = null;

            // Items from every successful page, in page order; items repeated across pages are
            // added again, not merged.
            var accumulatedList = new List<CDSDataItem>();
            // Zero means no total has been recorded yet; see the count check below.
            var reportedTotalCount = 0L;

            var shouldGetMoreData = true;
            // The retry handler decides from the mapped status whether to repeat the call, so the
            // lambda must return the mapped code of the attempt it just made. Only the request
            // itself receives the caller's cancellation tokens; the retry loop is given
            // CancellationToken.None.
            await _retryHandler.SendWithRetryAsync(async () =>
            {
                response = await PerformStandardOperation<CDSStandardListResponse>(authenticatedHttpClient, httpRequestMessage, cancellationTokenGlobalNullable, cancellationTokenLocalNullable);
                return MapToOfficialMessage(response.OriginalResponseStatusCode);
            }, CancellationToken.None);
            // Runs at least once, so the first page is inspected before any decision to page
            // further.
            do
            {
                // The loop body dereferences response throughout, so it is checked first.
                Require.IsNotNull(response, () => response);

                // A non-success status ends paging, but the items already gathered are still
                // returned.
                if (response.Status == RequestStatus.Success)
                {
                    // A success with no body, or with no data array, ends paging instead of
                    // failing, and earlier pages' items stay intact.
                    if (response.Content == null)
                    {
                        // This is not at all expected.
                        shouldGetMoreData = false;
                    }
                    else
                    {
                        if (response.Content.data == null)
                        {
                            // This is not at all expected.
                            shouldGetMoreData = false;
                        }
                        else
                        {
                            //incase it mutated
                            if (reportedTotalCount == 0L)
                            {
                                // The first nonzero total becomes the baseline. Because zero means
                                // unset, a first page reporting 0 followed by one reporting 450 is
                                // adopted silently, with no log entry.
                                reportedTotalCount = response.Content.count;
                            }
                            else if (reportedTotalCount != response.Content.count)
                            {
                                // A change in total between pages is logged and the newer value
                                // kept, so the returned count is the last page's total; for
                                // example, 450 then 452 logs '450' to '452' and returns 452.
                                var message = string.Format(CultureInfo.InvariantCulture, "The count of files has changed from '{0}' to '{1}'", reportedTotalCount, response.Content.count);
                                _log.Event(LogEvents.TotalChanged, RuntimeUtility.MethodName("PerformListOperation"), message);

                                reportedTotalCount = response.Content.count;
                            }

                            // We got a good response with data items, accumulate them.
                            var currentBatch = response.Content.data;
                            // Items are added before the token check, so the final page's items
                            // are included.
                            accumulatedList.AddRange(currentBatch);

                            // A null token marks the last page. An empty-string token is not null,
                            // so it leads to another request.
                            if (response.Content.nextToken == null)
                            {
                                shouldGetMoreData = false;
                            }
                            else
                            {

                                // shortCircuit keeps only the first page even when more exist; the
                                // returned count still reflects the full total.
                                if (shortCircuit)
                                {
                                    shouldGetMoreData = false;
                                }
                                else
                                {
                                    var nextPageToken = response.Content.nextToken;
                                    // Writes into the caller's parameter object, which
                                    // ModifyListRequest reads to build the next page's request.
                                    standardListRequest.startToken = nextPageToken;

                                    await _retryHandler.SendWithRetryAsync(async () =>
                                    {
                                        // The message is rebuilt inside the lambda, so every
                                        // attempt, retries included, sends a new
                                        // HttpRequestMessage carrying the current startToken.
                                        // HttpClient does not accept the same message instance
                                        // twice.
                                        httpRequestMessage = ModifyListRequest(httpRequestMessage, standardListRequest);
                                        response = await PerformStandardOperation<CDSStandardListResponse>(authenticatedHttpClient, httpRequestMessage, cancellationTokenGlobalNullable, cancellationTokenLocalNullable);
                                        return MapToOfficialMessage(response.OriginalResponseStatusCode);
                                    }, CancellationToken.None);
                                }
                            }
                        }

                    }
                }
                else
                {
                    // Ends the loop; this failing status is what the caller sees in the returned
                    // response.
                    shouldGetMoreData = false;
                }

            } while (shouldGetMoreData);

            if (response != null)
            {
                // count is the server-reported total. It can differ from accumulatedList.Count
                // when shortCircuit stopped early or the total changed mid-listing.
                var listResponse = new CDSStandardListResponse{count = reportedTotalCount, data = accumulatedList, };
                return new CDSResponse<CDSStandardListResponse>(response.Status, listResponse, response.OriginalResponseStatusCode);
            }
            else
            {
                // Used when no response object exists; callers get Unknown with no content.
                return new CDSResponse<CDSStandardListResponse>(RequestStatus.Unknown);
            }
        }

        #endregion
    }

    #endregion

    #region General Request Parameters

    /// <summary>
    /// Common fields carried by CDS requests; most parameter classes below derive from it.
    /// </summary>
    public class CDSStandardRequestParameters
    {
        public string customerId { get; set; }
        public string eTag { get; set; }
        public string applicationId { get; set; }
    }

    /// <summary>
    /// Adds query and paging controls for list calls. PerformListOperation overwrites startToken as
    /// it follows nextToken values.
    /// </summary>
    public class CDSStandardListRequestParameters : CDSStandardRequestParameters
    {
        public string fields { get; set; }
        public string filters { get; set; }
        /// <summary>
        /// limit is a long here but an int on CDSGetChangesRequestParameters.
        /// </summary>
        public long limit { get; set; }
        public long offset { get; set; }
        public string sort { get; set; }
        public string startToken { get; set; }
    }

    #endregion

    #region API Request Parameter Classes

    public class CDSAddChildRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSAddPropertyRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSBulkPurgeRequestParameters : CDSStandardRequestParameters
    {
        public bool recurse { get; set; }
    }
    /// <summary>
    /// Options for fetching a node's content by id. The XmlElement attributes give the two
    /// response_ properties hyphenated names when XmlSerializer writes them.
    /// </summary>
    public class CDSDownloadNodeContentRequest : CDSStandardRequestParameters
    {
        public bool download { get; set; }
        public string id { get; set; }
        /// <summary>
        ///     <para><c>attachment; filename=”x” (defaults to the file name)</c></para>
        ///     <para>examples:</para>
        ///     <para><c>inline</c></para>
        ///     <para><c>attachment; filename=example.html</c></para>
        /// </summary>
        [XmlElement("response-content-disposition")]
        public string response_content_disposition { get; set; }

        /// <summary>
        ///     <para>define the returned content type</para>
        ///     <para>examples:</para>
        ///     <para><c>text/plain</c></para>
        ///     <para><c>text/html; charset=utf-8</c></para>
        /// </summary>
        [XmlElement("response-content-type")]
        public string response_content_type { get; set; }
    }
    public class CDSGetCampaignParameters : CDSStandardRequestParameters
    {
    }
    public class CDSGetAccountInfoRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSGetAvailableBenefitsRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSGetCampaignRequestParameters : CDSStandardRequestParameters
    {
    }
    /// <summary>
    /// Parameters for a changes feed that resumes from the checkpoint string returned by the
    /// previous call.
    /// </summary>
    public class CDSGetChangesRequestParameters : CDSStandardRequestParameters
    {
        /// <summary>
        ///     server checkpoint that returns only changes that occurred after this one (optional).
        ///     On most recent call,  pass string returned as checkpoint in this call response.
        ///     Client should then poll on intervals until an empty array in the response, due to no changes
        ///     available...at that point poll every 30 minutes thereafter at least poll every 30 minutes.
        ///     CheckPoint is cleared whenever an account is disconnected/reconnected.  When supplied, this
        ///     parameter overrides startToken and sort.
        /// </summary>
        public string checkpoint { get; set; }

        /// <summary>
        /// when checkpoint parameter is used, includePurged indicates to include purged nodes in the response. 
        /// </summary>
        public bool includePurged { get; set; }
        /// <summary>
        /// Limit used for calls to server. Server will not return more records than the lesser of the limit passed and the server limit
        /// (the server could limit below the value passed, for example limit maximum to 200).
        /// </summary>
        public int limit { get; set; }
    }
    public class CDSGetEndpointRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSGetNodeRequestParameters : CDSStandardRequestParameters
    {
        public string asset { get; set; }
        /// <summary>
        /// The names of the attributes to return in the response. Attributes should be delimited by a comma. 
        /// </summary>
        public List<string> fields { get; set; }

        public string id { get; set; }

        public string tempLink { get; set; }
    }
    public class CDSGetPropertyRequestBody : CDSStandardRequestParameters
    {
        public string id { get; set; }
        public string key { get; set; }
        public string owner { get; set; }
    }
    public class CDSGetPropertyRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSGetQuotaRequestParameters : CDSStandardRequestParameters
    {
    }
    /// <summary>
    /// Unlike the other parameter classes, this one does not derive from
    /// CDSStandardRequestParameters, so it carries no customerId, eTag or applicationId.
    /// </summary>
    public class CDSGetRootNodeRequestParameters
    {
        /// <summary>
        /// Boolean filters applied when getting root node. The different filters are delimited by AND or OR.
        /// For example; Kind:FILE AND contentProperties.contentType:image and contentProperties.contentType:png and contentProperties.extension:png
        /// NOTE: all file extensions should be lowercase.
        /// </summary>
        public string filters { get; set; }
    }
    public class CDSGetUsageRequestParameters : CDSStandardRequestParameters
    {
    }
    /// <summary>
    /// Node listing adds asset and tempLink to the standard list parameters;
    /// CDSListChildrenRequestParameters inherits both.
    /// </summary>
    public class CDSListNodesRequestParameters : CDSStandardListRequestParameters
    {
        /// <summary>
        /// Flag to request temporary link(s) of matching nodes' content. Defaults to FALSE
        /// </summary>
        public string asset { get; set; }

        public string tempLink { get; set; }
    }

    public class CDSListChildrenRequestParameters : CDSListNodesRequestParameters
    {
    }
    public class CDSListPropertiesRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSListTrashRequestParameters : CDSStandardListRequestParameters
    {
    }
    public class CDSPostNodeRequestParameters : CDSStandardRequestParameters
    {
        public string localId { get; set; }
        /// <summary>
        /// Nullable, so leaving suppress unset can be told apart from every PostNodeEnum value.
        /// </summary>
        public PostNodeEnum? suppress { get; set; }
    }
    public class CDSPurgeNodeRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
        public bool recurse { get; set; }
    }
    public class CDSPurgePropertyRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSPutNodeRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSRemoveChildRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSRestoreRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
    }
    public class CDSSetupAccountRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSTrashRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
        public bool recurse { get; set; }
    }
    public class CDSUpdateNodeParameters : CDSStandardRequestParameters
    {
    }

    #endregion

    #region API Response Classes

    /// <summary>
    /// Node metadata shared by many responses: the add-child, get-node, post, put, remove-child,
    /// restore, trash and update types derive from it without adding members, and list responses
    /// hold it in their data arrays.
    /// </summary>
    public class CDSDataItem
    {
        public List<string> assets { get; set; }
        public CDSContentProperties contentProperties { get; set; }
        public string contentType { get; set; }
        public string createdBy { get; set; }
        public DateTime createdDate { get; set; }
        public string description { get; set; }
        public string eTagRequest { get; set; }
        public string eTagResponse { get; set; }
        public bool exclusivelyTrashed { get; set; }
        public string fileExtension { get; set; }
        public string id { get; set; }
        public bool isRoot { get; set; }
        public bool isShared { get; set; }
        public string kind { get; set; }
        public List<string> labels { get; set; }
        public string localId { get; set; }
        public string md5 { get; set; }
        public DateTime modifiedDate { get; set; }
        public string name { get; set; }
        public List<string> parents { get; set; }
        /// <summary>
        /// XmlElement writes this as an element named private, a C# keyword that a plain property
        /// name cannot use.
        /// </summary>
        [XmlElement("private")]
        public bool privateValue { get; set; }
        /// <summary>
        /// Two-level map: an outer key selects an inner map of string keys to string values.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> properties { get; set; }
        public bool recursivelyTrashed { get; set; }
        public bool restricted { get; set; }
        public Dictionary<string, Dictionary<string, string>> secondaryProperties { get; set; }
        public long size { get; set; }
        public string status { get; set; }
        public string tempLink { get; set; }
        public long version { get; set; }
    }

    public class CDSAddChildResponse : CDSDataItem
    {
    }

    public class CDSAddPropertyRequestBody : CDSStandardRequestParameters
    {
        public string value { get; set; }
    }

    /// <summary>
    /// Empty base that marks response body types; it declares no members.
    /// </summary>
    public class CDSStandardResponse
    {
    }

    public class CDSAddPropertyResponse : CDSStandardResponse
    {
        public string key { get; set; }
        public string location { get; set; }
        public string value { get; set; }
    }

    public class CDSBenefitItem
    {
        public string benefit { get; set; }
        public DateTime expiration { get; set; }
    }
    public class CDSBulkPurgeRequestBody : CDSStandardRequestParameters
    {
        public List<string> nodeIds { get; set; }
    }
    public class CDSBulkPurgeResponse : CDSStandardResponse
    {
    }
    public class CDSCampaignResponse
    {
        public string splashId { get; set; }
        public string splashtext { get; set; }
        public string url { get; set; }
    }
    public class CDSContentProperties
    {
        public string contentType { get; set; }
        public CDSDocumentItem document { get; set; }
        public string extension { get; set; }
        public CDSImageItem image { get; set; }
        public string md5 { get; set; }
        public long size { get; set; }
        public long version { get; set; }
        public CDSVideoItem video { get; set; }
    }
    public class CDSDocumentItem
    {
        public List<string> authors { get; set; }
        public string documentVersion { get; set; }
        public string title { get; set; }
    }
    public class CDSGetAccountInfoResponse : CDSStandardResponse
    {
        public string status { get; set; }
        public string termsOfUse { get; set; }
    }

    public class CDSGetAvailableBenefitsResponse : CDSStandardResponse
    {
        public List<CDSBenefitItem> benefits { get; set; }
        public int count { get; set; }
    }

    public class CDSGetChangesResponse : CDSStandardResponse
    {
        /// <summary>
        /// The string to send as CDSGetChangesRequestParameters.checkpoint on the next call.
        /// </summary>
        public string checkpoint { get; set; }
        public List<CDSDataItem> nodes { get; set; }
        public bool reset { get; set; }
    }

    public class CDSGetEndpointResponse : CDSStandardResponse
    {
        public Uri contentUrl { get; set; }
        public string countryAtSignup { get; set; }
        public bool customerExists { get; set; }
        public string marketplaceAtSignup { get; set; }
        public Uri metadataUrl { get; set; }
        public string region { get; set; }
        public Uri retailUrl { get; set; }
    }
    public class CDSGetNodeResponse : CDSDataItem
    {
    }

    public class CDSGetPropertyResponse : CDSStandardResponse
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class CDSGetQuotaResponse : CDSStandardResponse
    {
        public long available { get; set; }
        public List<CDSBenefitItem> benefits { get; set; }
        public DateTime lastCalculated { get; set; }
        public long quota { get; set; }
    }

    /// <summary>
    /// CDSGetRootNodeResponse derives from this, so a root-node lookup has the same count, data and
    /// nextToken shape as a list.
    /// </summary>
    public class CDSListNodesResponse : CDSStandardListResponse
    {
    }


    public class CDSGetRootNodeResponse : CDSListNodesResponse
    {
    }

    public class CDSGetUsageResponse : CDSStandardResponse
    {
        public CDSUsageByType doc { get; set; }
        public DateTime lastCalculated { get; set; }
        public CDSUsageByType other { get; set; }
        public CDSUsageByType photo { get; set; }
        public CDSUsageByType video { get; set; }
    }

    /// <summary>
    /// Size, location, make and model fields shared by image and video metadata; CDSImageItem and
    /// CDSVideoItem extend it.
    /// </summary>
    public class CDSStandardImage
    {
        public int height { get; set; }
        public string location { get; set; }
        public string make { get; set; }
        public string model { get; set; }
        public int width { get; set; }
    }

    public class CDSImageItem : CDSStandardImage
    {
        public string aperture { get; set; }
        public string colorSpace { get; set; }
        public DateTime dateTime { get; set; }
        public DateTime dateTimeDigitized { get; set; }
        public DateTime dateTimeOriginal { get; set; }
        public string exposureMode { get; set; }
        public string exposureProgram { get; set; }
        public string exposureTime { get; set; }
        public string flash { get; set; }
        public string focalLength { get; set; }
        public string gpsTimeStamp { get; set; }
        public string iso { get; set; }
        public string meteringMode { get; set; }
        public string orientation { get; set; }
        public string resolutionUnit { get; set; }
        public int resolutionx { get; set; }
        public int resolutiony { get; set; }
        public string sensingMethod { get; set; }
        public string sharpness { get; set; }
        public string software { get; set; }
        public string whiteBalance { get; set; }
    }

    /// <summary>
    /// PerformListOperation reads data and nextToken from each page. It returns one of these
    /// holding all pages' data, the server total in count, and nextToken left null.
    /// </summary>
    public class CDSStandardListResponse : CDSStandardResponse
    {
        /// <summary>
        /// Total number of records returned in the array. 
        /// </summary>
        public long count { get; set; }
        /// <summary>
        /// Array containing the node data returned by the query. 
        /// </summary>
        public List<CDSDataItem> data { get; set; }
        /// <summary>
        /// Token that fetches the next set of results. Status code 200 is returned if it’s the last batch. 
        /// </summary>
        public string nextToken { get; set; }
    }

    public class CDSListChildrenResponse : CDSStandardListResponse
    {
    }

    /// <summary>
    /// Unlike the standard list response, data here is a string-to-string map with an int count and
    /// no nextToken.
    /// </summary>
    public class CDSListPropertiesResponse : CDSStandardResponse
    {
        public int count { get; set; }
        public Dictionary<string, string> data { get; set; }
    }

    public class CDSListTrashResponse : CDSStandardListResponse
    {
    }
    public class CDSPostNodeResponse : CDSDataItem
    {
    }

    public class CDSPurgeNodeResponse : CDSStandardResponse
    {
    }
    public class CDSPurgePropertyResponse : CDSStandardResponse
    {
    }
    public class CDSPutNodeRequestBody : CDSDataItem
    {
    }
    public class CDSPutNodeResponse : CDSPostNodeResponse
    {
    }
    public class CDSRemoveChildResponse : CDSDataItem
    {
    }
    public class CDSRestoreResponse : CDSDataItem
    {
    }
    public class CDSSetupAccountRequestBody : CDSSetupAccountRequestParameters
    {
        public string termsOfUse { get; set; }
    }

    public class CDSSetupAccountResponse : CDSStandardResponse
    {
    }
    public class CDSTrashResponse : CDSDataItem
    {
    }

    public class CDSUpdateNodeResponse : CDSDataItem
    {
    }




    #endregion

    #region Response Content

    public class CDSUploadResponse
    {
        public CDSNode node { get; set; }
    }

    #endregion

    #region Usage Classes

    /// <summary>
    /// Usage for one content category, split into billable and total; CDSGetUsageResponse holds one
    /// per category.
    /// </summary>
    public class CDSUsageByType
    {
        public CDSUsageCount billable { get; set; }
        public CDSUsageCount total { get; set; }
    }

    public class CDSUsageCount
    {
        public long bytes { get; set; }
        public long count { get; set; }
    }

    #endregion

    /// <summary>
    /// Video metadata reuses the image base for dimensions, location, make and model.
    /// </summary>
    public class CDSVideoItem : CDSStandardImage
    {
        public int audioBitrate { get; set; }
        public string audioChannelLayout { get; set; }
        public int audioChannels { get; set; }
        public string audioCodec { get; set; }
        public int audioSampleRate { get; set; }
        public double bitrate { get; set; }
        public DateTime createdDate { get; set; }
        public double duration { get; set; }
        public string encoder { get; set; }
        public int rotate { get; set; }
        public string title { get; set; }
        public double videoBitrate { get; set; }
        public string videoCodec { get; set; }
        public double videoFrameRate { get; set; }
    }
}
