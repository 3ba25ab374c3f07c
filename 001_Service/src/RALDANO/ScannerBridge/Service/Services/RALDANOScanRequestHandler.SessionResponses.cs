/*
 * Builds the replies the handler returns for scan-protocol commands, and reduces a requested task
 * to one set of scan parameters. Every reply copies CommandId and Method from the request so the
 * caller can match it to its command. The success-type replies differ only in the resource-string
 * code and, for the session reply, an attached session. Those replies are complete when built, so
 * they are wrapped with Task.FromResult. BuildScanParameters walks actions, streams, sources and
 * pixel formats while overwriting a single parameters object, so the last entry at each level
 * decides the result.
 */
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Controllers;
using RALDANO.ScannerBridge.Service.Interfaces;
namespace RALDANO.ScannerBridge.Service.Services
{
    public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
    {
        /// <summary>
        /// Sets Success to true and takes its code from a fixed resource string; nothing in the
        /// request beyond CommandId and Method is read.
        /// </summary>
        private Task<RALDANOTwainDirectResponse> CreateSuccessResponse(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = ResourceStrings.GetStringById(28949)
                }
            });
        }

        /// <summary>
        /// Same shape as the success reply and differs only in the resource string used as the
        /// code.
        /// </summary>
        private Task<RALDANOTwainDirectResponse> CreateStatusResponse(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = ResourceStrings.GetStringById(28957)
                }
            });
        }

        /// <summary>
        /// Same shape again, with its own resource-string code.
        /// </summary>
        private Task<RALDANOTwainDirectResponse> CreateEndResponse(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = ResourceStrings.GetStringById(29029)
                }
            });
        }

        /// <summary>
        /// Unlike the other success replies, this one attaches a session built from the handler's
        /// sessionId field.
        /// </summary>
        private Task<RALDANOTwainDirectResponse> CreateResetSessionResponse(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
        {
            RALDANOTwainDirectResponse response = new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method
            };
            RALDANOTwainDirectResults results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = ResourceStrings.GetStringById(29037)
            };
            RALDANOTwainDirectSession session = new RALDANOTwainDirectSession();
            // A null sessionId becomes an empty string, so the reply always carries a non-null
            // SessionId.
            session.SessionId = sessionId ?? "";
            session.State = ResourceStrings.GetStringById(29045);
            // ImageBlocksDrained is always set to true here, whatever else the handler holds.
            session.ImageBlocksDrained = true;
            results.Session = session;
            response.Results = results;

            return Task.FromResult(response);
        }

        private RALDANOScanParameters BuildScanParameters(RALDANOTwainDirectTask task)
        {
            // For a null task or null Actions, the defaults of this new object are returned
            // unchanged.
            RALDANOScanParameters parameters = new RALDANOScanParameters();
            if (task?.Actions == null)
                return parameters;

            // Null Streams, Sources or PixelFormats lists are skipped rather than treated as
            // errors.
            foreach (RALDANOTwainDirectAction action in task.Actions)
            {
                if (action.Streams == null)
                    continue;

                foreach (RALDANOTwainDirectStream stream in action.Streams)
                {
                    if (stream.Sources == null)
                        continue;

                    foreach (RALDANOTwainDirectSource source in stream.Sources)
                    {
                        RALDANOPaperSource paperSource;
                        // The name is lowercased with the invariant culture before it is compared
                        // with the resource strings.
                        string sourceName = source.Source?.ToLowerInvariant();
                        if (sourceName == ResourceStrings.GetStringById(29055))
                        {
                            paperSource = RALDANOPaperSource.Flatbed;
                        }
                        else if (sourceName == ResourceStrings.GetStringById(28999)
                            || sourceName == ResourceStrings.GetStringById(29011)
                            || sourceName == ResourceStrings.GetStringById(29022))
                        {
                            paperSource = RALDANOPaperSource.Adf;
                        }
                        else
                        {
                            // Every name that matches none of the checked strings falls through to
                            // Duplex.
                            paperSource = RALDANOPaperSource.Duplex;
                        }
                        // This is written once per source, so with sources A then B the value left
                        // is B's paper source.
                        parameters.PaperSource = paperSource;

                        // A source without pixel formats still sets the paper source but leaves
                        // resolution and colour mode as they were.
                        if (source.PixelFormats == null)
                            continue;

                        foreach (RALDANOTwainDirectPixelFormat pixelFormat in source.PixelFormats)
                        {
                            // Each pixel format overwrites the resolution, so formats at 200 then
                            // 300 leave Resolution at 300.
                            parameters.Resolution = pixelFormat.Resolution;
                            string formatName = pixelFormat.PixelFormat?.ToLowerInvariant();
                            RALDANOColorMode colorMode;
                            if (formatName == ResourceStrings.GetStringById(29089))
                            {
                                colorMode = RALDANOColorMode.BlackAndWhite;
                            }
                            else if (formatName == ResourceStrings.GetStringById(29093))
                            {
                                colorMode = RALDANOColorMode.Grayscale;
                            }
                            else
                            {
                                // Any format name other than the two checked above gives Color.
                                colorMode = RALDANOColorMode.Color;
                            }
                            parameters.ColorMode = colorMode;
                        }
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Static and synchronous, unlike the other builders. The caller supplies the code and the
        /// detected value, which go into a session status marked unsuccessful under a fixed
        /// resource-string state.
        /// </summary>
        private static RALDANOTwainDirectResponse CreateFailureResponse(RALDANOTwainDirectRequest request, string code, string detected)
        {
            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = false,
                    Code = code,
                    Session = new RALDANOTwainDirectSession
                    {
                        State = ResourceStrings.GetStringById(29105),
                        Status = new RALDANOTwainDirectSessionStatus
                        {
                            Success = false,
                            Detected = detected
                        }
                    }
                }
            };
        }
    }
}
