using System;
using System.Collections.Generic;
using System.ServiceModel;
using ETAPInterface;
using MongoDB.Bson;

namespace DraleVia {
    /// <summary>
    /// One instance serves every client, so the services object held in pEtapServiceBaseObj is
    /// shared by all calls. Under WCF's default concurrency mode those calls run one at a time on
    /// this instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LordelinWCFBaseCmds : iETAPWCF {
        private iEtapServices pEtapServiceBaseObj;

        /// <summary>
        /// WCF needs a public parameterless constructor to create the instance itself, as the
        /// ServiceHost built from the type in Main does.
        /// </summary>
        public LordelinWCFBaseCmds() {
        }

        /// <summary>
        /// Construct for debugging, so that the data bus object can be replaced with a debugging version.
        /// </summary>
        /// <param name="pObj">iEtapServices Etap services object to use for servicing VIPER commands</param>
        public LordelinWCFBaseCmds(iEtapServices pObj) {
            if (pObj == null) {
                // The debugging constructor refuses a null services object, because every handler
                // below forwards to it.
                throw new ArgumentNullException("pObj");
            }
            pEtapServiceBaseObj = pObj;
        }

        /// <summary>
        /// WCF-Exposed interface to get the name of the active ETAP project.  This method
        /// simply forwards to the underlying ETAP services object.
        /// </summary>
        public string GetProjectName() {
            // There is no try/catch here, so any exception from the services object reaches the
            // client as a WCF fault, not as a JSON error.
            return pEtapServiceBaseObj.GetProjectName();
        }

        /// <summary>
        /// WCF-Exposed interface to execute a JSON-encoded command and return its output.
        /// This interface is to be used by
        /// other ETAP services clients to initiate actions within this
        /// server.
        /// </summary>
        /// <param name="json">The inputs of the request.</param>
        /// <returns>The service response</returns>
        public string DoCommand(string json) {
            // Every failure inside the dispatch is turned into a {"success": false, "error": ...}
            // document, so the caller always gets JSON back. This covers malformed JSON, a missing
            // key, a value of the wrong BSON type, and a handler that throws.
            try {
                //
                // parse the request into bson to avoid requiring correct structure in the incoming JSON strings
                //
                // The request will be of the form:
                // {
                //    "cmd": <command-name>,
                //    "params": {
                //      <cmd>: <command-object>
                //    }
                // }
                //
                // The response will be of the form:
                // {
                //    "success": <true or false>
                //    "error": <human-readable string, only if success is false>
                //    "result": <the result of the command, if any>
                // }
                //
                var request = BsonDocument.Parse(json);
                // A request with no "cmd" key throws here, and the catch below turns that into an
                // error response.
                var cmd = (string) request["cmd"];

                BsonDocument response;
                // The paged queries read "offset" from the top level of the request, not from
                // "params". GetTSOutputReports needs both, for example
                // {"cmd":"GetTSOutputReports","offset":0,"params":{"studyName":"x"}}.
                switch (cmd) {
                    case "RequestFeederMatrix":
                        response = RequestFeederMatrix(request["params"].AsBsonDocument);
                        break;
                    case "TriggerFMSR":
                        response = TriggerFMSR(request["params"].AsBsonDocument);
                        break;
                    case "SelectComponentInDistributionView":
                        response = SelectComponentInDistributionView(request["params"].AsBsonDocument);
                        break;
                    case "GetILSSources":
                        // AsInt32 requires the parsed value to be a BSON Int32. A JSON number too
                        // large for int parses as Int64, and 1.0 parses as a double, so either one
                        // throws and fails the request.
                        response = GetILSSources(request["offset"].AsInt32);
                        break;
                    case "GetILSTriggers":
                        response = GetILSTriggers(request["offset"].AsInt32);
                        break;
                    case "GetComponentInfo":
                        response = GetComponentInfo(request["params"].AsBsonDocument);
                        break;
                    case "TSStudyCase":
                        response = TSStudyCase(request["params"].AsBsonDocument);
                        break;
                    case "GetTSPresentations":
                        response = GetTSPresentations(request["offset"].AsInt32);
                        break;
                    case "GetTSRevisions":
                        response = GetTSRevisions(request["offset"].AsInt32);
                        break;
                    case "GetTSConfigurations":
                        response = GetTSConfigurations(request["offset"].AsInt32);
                        break;
                    case "GetTSOutputReports":
                        response = GetTSOutputReports(request["offset"].AsInt32, request["params"].AsBsonDocument);
                        break;
                    case "GetTSStudyCaseNames":
                        response = GetTSStudyCaseNames(request["offset"].AsInt32);
                        break;
                    case "GetTSStudyCaseInfo":
                        response = GetTSStudyCaseInfo(request["params"].AsBsonDocument);
                        break;
                    case "SynchronizePlayback":
                        response = SynchronizePlayback(request["params"].AsBsonDocument);
                        break;
                    // An unknown command is reported without throwing, and the cmd text is echoed
                    // in the error so the caller can see what was sent.
                    default:
                        Console.WriteLine($"Unsupported command {cmd}");
                        response = new BsonDocument {
                            {"success", false},
                            {"error", $"Unsupported command: {cmd}" }
                        };
                        break;
                }

                return response.ToJson();
            } catch (Exception x) {
                // The whole request is written to the console along with the message, so failed
                // payloads can be inspected.
                Console.WriteLine($"Error processing request: {x.Message}");
                Console.WriteLine($"Request contents: {json}");
                var response = new BsonDocument {
                    {"success", false},
                    {"error", x.Message}
                };

                return response.ToJson();
            }
        }

        /// <summary>
        /// Handler for the RequestFeederMatrix command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument RequestFeederMatrix(BsonDocument parameters) {
            var strError = string.Empty;
            try {
                var pds = new List<string>();
                // Every entry in "PDs" and "trippedDevices" must be a BSON string, or AsString
                // throws and the whole command fails. An empty array passes an empty list.
                foreach (var pd in parameters["PDs"].AsBsonArray) {
                    pds.Add(pd.AsString);
                }
                var trippedDevices = new List<string>();
                foreach (var trippedDevice in parameters["trippedDevices"].AsBsonArray) {
                    trippedDevices.Add(trippedDevice.AsString);
                }
                var classification = parameters["classification"].AsString;

                // The services method signals success with a null or empty string; any other text
                // is treated as the error message.
                strError = pEtapServiceBaseObj.RequestFeederMatrix(pds,
                                                                   parameters["element"].AsString,
                                                                   parameters["feederId"].AsString,
                                                                   trippedDevices,
                                                                   classification);
            } catch (Exception x) {
                Console.WriteLine($"Caught exception processing RequestFeederMatrix command {x.Message}");
                strError = x.Message;
            }

            if (string.IsNullOrEmpty(strError)) {
                return new BsonDocument {
                    { "success", true }
                };
            }
            return new BsonDocument {
                    {"success", false},
                    {"error", strError }
                };
        }

        /// <summary>
        /// Handler for the TriggerFMSR command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request and performs the requested action, and processing
        /// any errors reported by that method.
        /// </summary>
        private BsonDocument TriggerFMSR(BsonDocument parameters) {
            var error = string.Empty;
            var incidentNumber = string.Empty;
            // The list starts out empty so it can be passed by ref. If an exception occurs before
            // the call, it is never read.
            var steps = new List<TriggerFMSRStep>();
            try {
                var faultedElement = parameters["FaultedElement"].AsString;
                var feedersToSkip = new List<string>();
                foreach (BsonValue feederToSkip in parameters["FeedersToSkip"].AsBsonArray) {
                    feedersToSkip.Add(feederToSkip.AsString);
                }
                // ToString, not AsString, lets the incident number arrive as either a JSON string
                // or a number. The number 42 becomes "42", and that string form is what is echoed
                // back in the result.
                incidentNumber = parameters["IncidentNumber"].ToString();
                var trippingElements = new List<string>();
                foreach (BsonValue te in parameters["TrippingElements"].AsBsonArray) {
                    trippingElements.Add(te.AsString);
                }

                // The services object fills steps through the ref parameter. They are only
                // serialised when no error text comes back.
                error = pEtapServiceBaseObj.TriggerFMSR(faultedElement,
                                                        feedersToSkip,
                                                        incidentNumber, 
                                                        trippingElements,
                                                        ref steps);
            } catch (Exception x) {
                Console.WriteLine($"Caught exception processing TriggerFMSR command {x.Message}");
                error = x.Message;
            }

            if (string.IsNullOrEmpty(error)) {
                var results = new List<BsonDocument>();
                // Each step is copied field by field. A new field on TriggerFMSRStep is not sent
                // to the client until it is added here.
                foreach (var step in steps) {
                    results.Add(new BsonDocument {
                        {"Type", step.Type },
                        {"Order", step.Order },
                        {"ComponentID", step.ComponentID },
                        {"NewState", step.NewState },
                        {"Customers", step.Customers },
                        {"KW", step.KW },
                        {"ActiveFeeder", step.ActiveFeeder },
                        {"FeederCapacity", step.FeederCapacity },
                        {"AdditionalInformation", step.AdditionalInformation },
                        {"AssociatedMM", step.AssociatedMM }
                    });
                }
                return new BsonDocument {
                    { "success", true },
                    {"result", new BsonDocument {
                        {"IncidentNumber", incidentNumber },
                        {"Steps", new BsonArray(results) }
                    } }
                };
            }
            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the SelectComponentInDistributionView command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument SelectComponentInDistributionView(BsonDocument parameters) {
            var error = string.Empty;
            try {
                // When both keys are present, "Dbid" takes precedence and "Component" is ignored.
                if (parameters.Contains("Dbid")) {
                    var id = EtapServiceUtilities.ToDbid(parameters["Dbid"].AsBsonDocument);
                    error = pEtapServiceBaseObj.SelectComponentInDistributionView(id);
                } else {
                    var component = parameters["Component"].AsString;
                    error = pEtapServiceBaseObj.SelectComponentInDistributionView(component);
                }
            } catch (Exception x) {
                Console.WriteLine($"Caught exception processing SelectComponentInDistributionView command {x.Message}");
                error = x.Message;
            }

            if (string.IsNullOrEmpty(error)) {
                return new BsonDocument {
                    { "success", true }
                };
            }
            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetILSSources command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetILSSources(int offset) {
            var error = string.Empty;
            var count = 0;
            var sources = new List<ILSSource>();

            try {
                // count comes from the services object and is sent as numResults. Nothing here
                // relates it to the number of entries in results.
                error = pEtapServiceBaseObj.GetILSSources(offset, ref sources, ref count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<BsonDocument>();
                    foreach (var src in sources) {
                        results.Add(new BsonDocument {
                            {"Dbid", src.SourceDbid.ToBson() },
                            {"Name", src.Name },
                            {"MultiMeterDbid", src.MultiMeterDbid.ToBson() },
                            {"MultiMeterName", src.MultiMeterName },
                            {"RatingKW", src.RatingKW },
                            {"RatingKV", src.RatingKV },
                            {"ReversePolarity", src.ReversePolarity }
                        });
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetILSSources command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetComponentInfo command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetComponentInfo(BsonDocument parameters) {
            // These two lines sit outside the try. A missing or mistyped key throws straight to
            // DoCommand's catch, so this handler's own log line is not written.
            var types = parameters["ComponentTypes"].AsBsonArray.ToStringList();
            var requests = parameters["ComponentInfoRequestItems"].AsBsonArray.ToComponentInfoRequestList();

            var error = string.Empty;
            List<ComponentInfo> results;
            try {
                // results is only read when the returned error is empty.
                error = pEtapServiceBaseObj.GetComponentInfo(requests, types, out results);
                if (string.IsNullOrEmpty(error)) {
                    return new BsonDocument {
                        {"success", true },
                        {"results", results.ToBsonArray() }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetComponentInfo command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the TSStudyCase command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument TSStudyCase(BsonDocument parameters) {
            var error = string.Empty;
            try {
                // All eleven keys are required, and the integer ones must parse as BSON Int32. Any
                // missing key or wrong type throws and fails the whole request.
                var ilsTrigger = parameters["triggerInfo"].AsBsonDocument.ToILSTrigger();
                var studyName = parameters["studyName"].AsString;
                var triggerTime = parameters["triggerTime"].AsInt32;
                var useExistingTriggerAction = parameters["useExistingTriggerAction"].AsBoolean;
                var tripDelay = parameters["tripDelay"].AsInt32;
                var totalSimulation = parameters["totalSimulation"].AsInt32;
                var runNow = parameters["runNow"].AsBoolean;
                var presentation = parameters["presentation"].AsString;
                var revision = parameters["revision"].AsString;
                var configuration = parameters["configuration"].AsString;
                var outputReport = parameters["outputReport"].AsString;

                // The argument order differs from the parse order above. runNow is read before
                // presentation but passed last, so both places must change together.
                error = pEtapServiceBaseObj.TSStudyCase(ilsTrigger,
                                                      studyName,
                                                      triggerTime,
                                                      useExistingTriggerAction,
                                                      tripDelay,
                                                      totalSimulation,
                                                      presentation,
                                                      revision,
                                                      configuration,
                                                      outputReport,
                                                      runNow);

                if (string.IsNullOrEmpty(error)) {
                    return new BsonDocument {
                    { "success", true }
                };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing TSStudyCase command {x.Message}");
                error = x.Message;
            }
            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSPresentations command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSPresentations(int offset) {
            var error = string.Empty;
            var count = 0;
            List<string> presentations;

            try {
                // The list is grown one item at a time and re-checked. The first item that pushes
                // the batch over the size limit is dropped, along with everything after it.
                error = pEtapServiceBaseObj.GetTSPresentations(offset, out presentations, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<string>();
                    foreach (var p in presentations) {
                        results.Add(p);
                        // If the first item alone is over the limit, the page comes back empty
                        // with success true. numResults still carries the service's count.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count - 1);
                            break;
                        }
                    }

                    // numResults is passed through from the service unchanged, so it can be larger
                    // than the number of results kept on this page.
                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSPresentations command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSRevisions command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSRevisions(int offset) {
            var error = string.Empty;
            var count = 0;
            List<string> revisions;

            try {
                error = pEtapServiceBaseObj.GetTSRevisions(offset, out revisions, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<string>();
                    foreach (var r in revisions) {
                        results.Add(r);
                        // The same trimming applies as in GetTSPresentations: the overflowing item
                        // is removed and the loop stops.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count - 1);
                            break;
                        }
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSRevisions command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSConfigurations command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSConfigurations(int offset) {
            var error = string.Empty;
            var count = 0;
            List<string> configurations;

            try {
                error = pEtapServiceBaseObj.GetTSConfigurations(offset, out configurations, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<string>();
                    foreach (var c in configurations) {
                        results.Add(c);
                        // The same trimming applies as in GetTSPresentations: the overflowing item
                        // is removed and the loop stops.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count - 1);
                            break;
                        }
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSConfigurations command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSOutputReports command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSOutputReports(int offset, BsonDocument parameters) {
            var error = string.Empty;
            var count = 0;
            List<string> reports;

            try {
                // studyName is read from "params", while the offset comes from the top level of
                // the request.
                var studyName = parameters["studyName"].AsString;
                error = pEtapServiceBaseObj.GetTSOutputReports(offset, studyName, out reports, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<string>();
                    foreach (var r in reports) {
                        results.Add(r);
                        // The same trimming applies as in GetTSPresentations: the overflowing item
                        // is removed and the loop stops.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count - 1);
                            break;
                        }
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSOutputReports command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSStudyCaseNames command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSStudyCaseNames(int offset) {
            var error = string.Empty;
            var count = 0;
            List<string> names;

            try {
                error = pEtapServiceBaseObj.GetTSStudyCaseNames(offset, out names, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<string>();
                    foreach (var n in names) {
                        results.Add(n);
                        // The same trimming applies as in GetTSPresentations: the overflowing item
                        // is removed and the loop stops.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count - 1);
                            break;
                        }
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSStudyCaseNames command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetTSStudyCaseInfo command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetTSStudyCaseInfo(BsonDocument parameters) {
            var error = string.Empty;
            TSStudyCaseInfo info;

            try {
                var name = parameters["name"].AsString;
                error = pEtapServiceBaseObj.GetTSStudyCaseInfo(name, out info);
                if (string.IsNullOrEmpty(error)) {

                    // Unlike the list queries, the single result is nested as result.info, not in
                    // a results array.
                    return new BsonDocument {
                        {"success", true },
                        {"result", new BsonDocument {
                            { "info", info.ToBson() }
                                    }
                        }};
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetTSStudyCaseInfo command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the SynchronizePlayback command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument SynchronizePlayback(BsonDocument parameters) {
            var error = string.Empty;
            try {
                // AsInt64 requires a BSON Int64. A plain JSON number that fits in 32 bits parses
                // as Int32 and throws here. The timestamp must be larger than int range or be sent
                // as {"$numberLong": "..."}.
                var timestamp = parameters["timestamp"].AsInt64;
                
                error = pEtapServiceBaseObj.SynchronizePlayback(timestamp);
                if (string.IsNullOrEmpty(error)) {
                    return new BsonDocument {
                        { "success", true }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing SynchronizePlayback command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Handler for the GetILSTriggers command, implements the mechanics of
        /// unbundling the request parameters, calling the ETAP services method that
        /// decodes the request, and processing any errors reported by that method.
        /// </summary>
        private BsonDocument GetILSTriggers(int offset) {
            var error = string.Empty;
            var count = 0;
            List<ILSTrigger> triggers;
            try {
                error = pEtapServiceBaseObj.GetILSTriggers(offset, out triggers, out count);
                if (string.IsNullOrEmpty(error)) {
                    var results = new List<BsonDocument>();
                    foreach (var trigger in triggers) {
                        var result = new BsonDocument {
                            {"TriggerNum", trigger.TriggerNum },
                            {"TriggerName", trigger.TriggerName },
                            {"TriggerLevel", trigger.TriggerLevel },
                            {"InputType", trigger.InputType },
                            {"SignalType", trigger.SignalType },
                            {"Description", trigger.Description },
                            {"LocationDbid", trigger.LocationDbid.ToBson() },
                            {"LocationName", trigger.LocationName },
                            {"LocationMeterDbid", trigger.LocationMeterDbid.ToBson() },
                            {"LocationMeterName", trigger.LocationMeterName },
                            {"ReverseMeterPolarity", trigger.ReverseMeterPolarity },
                            {"TriggerLogic", trigger.TriggerLogic },
                            {"DelayShed", trigger.DelayShed },
                            {"DelayRecovery", trigger.DelayRecovery },
                            {"DelayCondition", trigger.DelayCondition },
                            {"DelayRestore", trigger.DelayRestore },
                            {"DelayUnits", trigger.DelayUnits },
                            {"DbidInTagFile", trigger.DbidInTagFile.ToBson() },
                            {"Tags", new BsonArray(trigger.Tags) },
                            {"NeedsToBeVerified", trigger.NeedsToBeVerified },
                            {"AlteredData", trigger.AlteredData }
                        };

                        // Extra is only written when present, so the key is absent rather than
                        // null when there is nothing to send.
                        if (trigger.Extra != null) {
                            result["Extra"] = trigger.Extra.ToBson();
                        }

                        results.Add(result);

                        // The size check covers every document built so far, including "Extra". An
                        // oversized trigger ends the page at the triggers before it.
                        if (!CanTransport(results)) {
                            results.RemoveAt(results.Count-1);
                            break;
                        }
                    }

                    return new BsonDocument {
                        {"success", true },
                        {"numResults", count },
                        {"results", new BsonArray(results) }
                    };
                }
            }
            catch (Exception x) {
                Console.WriteLine($"Caught exception processing GetILSTriggers command {x.Message}");
                error = x.Message;
            }

            return new BsonDocument {
                    {"success", false},
                    {"error", error }
                };
        }

        /// <summary>
        /// Simple check for whether a batch of results can fit into a transport packet.
        /// </summary>
        /// <param name="results">The results to pack into the packet</param>
        private static bool CanTransport(List<BsonDocument> results) {
            // A null or empty list counts as fitting, so the callers' add-then-check loops always
            // accept the state before the first add.
            if (results == null || results.Count == 0) {
                // empty set always fits
                return true;
            }

            var count = 0;
            foreach (var r in results) {
                // Each document's JSON text is measured on its own. The brackets and commas of the
                // surrounding array are not counted.
                count += System.Text.Encoding.Unicode.GetByteCount(r.ToJson());
                // The size is measured as UTF-16 (Encoding.Unicode), two bytes per character for
                // most text. Reaching 4096 fails the check, so a batch fits only up to 4094 bytes.
                // For example, items of 1400 bytes add up to 1400, 2800 and then 4200, so only two
                // fit.
                if (count >= 4096) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Simple check for whether a batch of results can fit into a transport packet.
        /// </summary>
        /// <param name="results">The results to pack into the packet</param>
        private static bool CanTransport(List<string> results) {
            if (results == null || results.Count == 0) {
                // empty set always fits
                return true;
            }

            var count = 0;
            foreach (var r in results) {
                // Strings are counted the same way, in UTF-16 bytes. Three 700-character names
                // come to 1400, 2800 and then 4200 bytes, so the third is rejected.
                count += System.Text.Encoding.Unicode.GetByteCount(r);
                if (count >= 4096) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each key must be present with the exact BSON type named, or the conversion throws.
        /// </summary>
        private IlsScOptions ToIlsScOptions(BsonDocument bson) {
            // The casts to ushort and uint are unchecked and wrap. A CbCount of 70000 becomes 4464
            // (70000 - 65536), and a Method of -1 becomes 4294967295.
            return new IlsScOptions {
                CbCount = (ushort) bson["CbCount"].AsInt32,
                Id = bson["Id"].AsBsonDocument.ToDbid(),
                IncludeCostFactors = bson["IncludeCostFactors"].AsBoolean,
                LogicName = bson["LogicName"].AsString,
                Method = (uint) bson["Method"].AsInt32,
                OnlineDataSource = bson["OnlineDataSource"].AsBoolean,
                ReqTime = DateTime.FromFileTimeUtc(bson["ReqTime"].AsInt64),
                ScName = bson["ScName"].AsString,
                SourceCount = (ushort) bson["SourceCount"].AsInt32,
                SpinResContingency = (float) bson["SpinResContingency"].AsDouble,
                TrigCount = (ushort) bson["TrigCount"].AsInt32,
                UseServerEngine = bson["UseServerEngine"].AsBoolean,
                WeightTransitions = bson["WeightTransitions"].AsByteArray
            };
        }

        /// <summary>
        /// The key is lowercase "nnwf", unlike the other keys in this document. The lookup is
        /// case-sensitive.
        /// </summary>
        private IlsCbNnwf ToIlsCbNnwf(BsonDocument bson) {
            // Only the first character is used, and the byte cast keeps its low 8 bits. 'A' gives
            // 65, and U+0100 gives 0. An empty string throws IndexOutOfRangeException.
            return new IlsCbNnwf {
                Nnwf = (byte) bson["nnwf"].AsString[0],
                Order = (ushort) bson["Order"].AsInt32,
                TrigGroup = (ushort) bson["TrigGroup"].AsInt32
            };
        }

        /// <summary>
        /// All ten keys are required. The integer fields wrap when cast to ushort, and the load
        /// values are narrowed to float.
        /// </summary>
        private IlsCbPriority ToIlsCbPriority(BsonDocument bson) {
            return new IlsCbPriority {
                GenShed = bson["GenShed"].AsBoolean,
                Id = bson["Id"].AsBsonDocument.ToDbid(),
                Interlock = (ushort) bson["Interlock"].AsInt32,
                Order = (ushort) bson["Order"].AsInt32,
                PlcActive = bson["PlcActive"].AsBoolean,
                Priority = (ushort) bson["Priority"].AsInt32,
                ReversePolarity = bson["ReversePolarity"].AsBoolean,
                SheddableLoadMW = (float) bson["SheddableLoadMW"].AsDouble,
                StudyCaseLoadMW = (float) bson["StudyCaseLoadMW"].AsDouble,
                TagLoadMW = (float) bson["TagLoadMW"].AsDouble
            };
        }

        /// <summary>
        /// MmDbid is read from the lowercase key "mmid", while the other keys here are capitalised.
        /// </summary>
        private IlsSrcSensitivity ToIlsSrcSensitivity(BsonDocument bson) {
            return new IlsSrcSensitivity {
                MmDbid = bson["mmid"].AsBsonDocument.ToDbid(),
                PowerLimit = (float) bson["PowerLimit"].AsDouble,
                SensitivityFactor = (float) bson["SensitivityFactor"].AsDouble,
                SourceDbid = bson["SourceDbid"].AsBsonDocument.ToDbid(),
                Trigger = (ushort) bson["Trigger"].AsInt32
            };
        }

        /// <summary>
        /// Like the other public forwarders, this method has no exception handling. Errors from the
        /// services object surface as WCF faults.
        /// </summary>
        public string GetProjectInfo() {
            return pEtapServiceBaseObj.GetProjectInfo();
        }

        /// <summary>
        /// WCF-Exposed query to interpret and process a PDE Comparator query.
        /// This method just forwards to the IEtap services object.
        /// </summary>
        /// <param name="compareTask">0 for Modified, 1 for Added, and 2 for Deleted</param>
        /// <param name="value">The value encoded in the PDE extended comparator</param>
        public string PDEComparatorQuery(int compareTask, string value) {
            // compareTask is passed through unchecked. Values outside 0 to 2 are left to the
            // services object.
            return pEtapServiceBaseObj.PDEComparatorQuery(compareTask, value);
        }

        /// <summary>
        /// WCF-Exposed query to interpret and process a PDE Connection query.
        /// This method just forwards to the IEtap services object.
        /// </summary>
        /// <param name="compareTask">0 for Modified, 1 for Added, and 2 for Deleted</param>
        /// <param name="value">The value encoded in the PDE extended comparator</param>
        public string PDEConnectionQuery(int compareTask, string value) {
            return pEtapServiceBaseObj.PDEConnectionQuery(compareTask, value);
        }

        /// <summary>
        /// WCF-Exposed query to interpret and process a PDE INI request.
        /// This method just forwards to the IEtap services object.
        /// </summary>
        /// <param name="value">The INI keyword</param>
        public float PDEIniQuery(string value) {
            return pEtapServiceBaseObj.PDEIniQuery(value);
        }

        /// <summary>
        /// WCF-Exposed query to generate a final comparison of GIS elements
        /// in one transaction. 
        /// This method just forwards to the IEtap services object.
        /// </summary>
        public string PDEGatherAllOLVOnlyElementsQuery() {
            return pEtapServiceBaseObj.PDEGatherAllOLVOnlyElementsQuery();
        }
        
        /// <summary>
        /// WCF-Exposed query to discover the overall bounding box of the 
        /// geographic geometry in the current GIS project
        /// This method just forwards to the IEtap services object.
        /// </summary>
        public string PDEGetProjectGISCeilingAndFloor() {
            return pEtapServiceBaseObj.PDEGetProjectGISCeilingAndFloor();
        }

        /// <summary>
        /// WCF-Exposed command to set the Edge Container used to determine
        /// whether OLV-only elements exist in the GIS incremental region.
        /// This method just forward to the IEtap services object.
        /// </summary>
        /// <param name="floorX">X Geo coordinate of the bottom left corner of the
        /// incremental region.
        /// </param>
        /// <param name="floorY">Y Geo coordinate of the bottom left corner of the
        /// incremental region.
        /// </param>
        /// <param name="ceilingX">X Geo coordinate of the top right corner of the
        /// incremental region.
        /// </param>
        /// <param name="ceilingY">Y Geo coordinate of the top right corner of the
        /// incremental region.
        /// </param>
        public void PDESetEdgeContainerForIncremental(double floorX, double floorY, double ceilingX, double ceilingY) {
            // The four corners are forwarded as given; nothing here checks that the floor values
            // are below the ceiling values.
            pEtapServiceBaseObj.PDESetEdgeContainerForIncremental(floorX, floorY, ceilingX, ceilingY);
        }

        /// <summary>
        /// WCF-Exposed command to clear the Edge Container used to determine
        /// whether OLV-only elements exist in the GIS incremental region.
        /// This method just forwards to the iEtapServices object.
        /// </summary>
        public void PDEClearEdgeContainerForIncremental() {
            pEtapServiceBaseObj.PDEClearEdgeContainerForIncremental();
        }

        /// <summary>
        /// WCF-Exposed command to audit the PDE OLV and Cyme GUID maps to make
        /// sure that neither is missing an element that they've already seen.
        /// This method just forwards to the iEtapServices object.
        /// </summary>
        public bool PDEAuditGUIDMap() {
            return pEtapServiceBaseObj.PDEAuditGUIDMap();
        }

        /// <summary>
        /// WCF-Exposed query to determine whether an incremental region is needed to resolve
        /// any contention between OLV and Cyme in the OLV GUID map cache.
        /// 
        /// This method just forwards to the iEtapServices object.
        /// </summary>
        public bool PDEGISIncrementalNeeded() {
            return pEtapServiceBaseObj.PDEGISIncrementalNeeded();
        }
       
        /// <summary>
        /// WCF-Exposed query to generate a collection of information to synchronize a GIS-embedded
        /// project's elements.  GIS must drive Cyme at all times.
        /// 
        /// This method just forwards to the iEtapServices object.
        /// </summary>
        public string PDEGatherAllGISElementsQuery() {
            return pEtapServiceBaseObj.PDEGatherAllGISElementsQuery();
        }

        /// <summary>
        /// WCF-Exposed query to gather all warehouse locations for referencing by outage tickets.
        /// 
        /// This method just forwards to the iEtapServices object.
        /// </summary>
        public string PDEGatherWarehousesQuery() {
            return pEtapServiceBaseObj.PDEGatherWarehousesQuery();
        }

        /// <summary>
        /// WCF-Exposed query to gather the project and revision name for comparison to
        /// the upstream version of the OLV database.
        /// 
        /// This method forwards to the iEtapServices object.
        /// </summary>
        public string PDEGetProjectRevisionName() {
            return pEtapServiceBaseObj.PDEGetProjectRevisionName();
        } 

        /// <summary>
        /// Entry point that directly implements the ETAP Server so that it can be debugged.
        /// </summary>
        public static void Main() {        
            // The host takes this type, so WCF creates the single instance through the
            // parameterless constructor.
            using (var host = new ServiceHost(typeof(LordelinWCFBaseCmds))) {
                // The endpoints and bindings are not set in code, so Open depends on the service
                // configuration being present.
                host.Open();
                Console.WriteLine("The service is ready.");
                Console.WriteLine("Press <ENTER> to terminate service.");
                Console.WriteLine();
                // The host stays open until Enter is pressed. Leaving the using block then
                // disposes the host, which closes it.
                Console.ReadLine();
            }
        }

    }
}
