/*
 * Runs a fixed end-to-end check against the attendance web API. It finds one primary class group
 * and that group's first learner, then reads sessions and lookup codes within a fixed time window
 * and saves the raw replies to files. Next it posts one absent mark and one present mark for that
 * learner and reads each back to compare the saved code with the requested one. Every call shares
 * one HttpClient, the bearer token and API key from CallInfo, and a static stopwatch. Values found
 * by earlier steps feed later ones, so the steps must run in this order.
 */
using Newtonsoft.Json;
using PostitCommon;
using SIMS8Sample;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace AttendanceTest
{
    class Program
    {
        /// <summary>
        /// Shared by every AnnounceCallStart and AnnounceCallEnd pair. A Start without a matching
        /// End is simply reset by the next Start.
        /// </summary>
        static Stopwatch watch = new Stopwatch();


        /// <summary>
        /// One client is reused for the token request and for every API call.
        /// </summary>
        public static HttpClient httpClient = new HttpClient();
        static void Main(string[] args)
        {
            CallInfo callInfo = new CallInfo();
            callInfo.SetCredentialsPostV2Upgrade();
            // Only a non-empty token string starts the run. An empty one ends the program before
            // any logging happens.
            if (callInfo.bearerToken.Token != "") { DoTest(callInfo); }
        }

        static void DoTest(CallInfo callInfo)
        {
            // Assigned first, before any Log.WriteShort call in the run.
            Log.LogFile = CallInfo.LogFile;

            Log.WriteShort("----------------------------------------");
            Log.WriteShort("Testing V2 Attendance APIs");
            Log.WriteShort("Test on: " + DateTime.Now.ToString());
            Log.WriteShort("");
            Log.WriteShort("----------------------------------------");
            Log.WriteShort("Org: " + callInfo.arq.Organisation_ID);
            Log.WriteShort("Client: " + callInfo.arq.Client_ID);
            Log.WriteShort("Output folder: " + CallInfo.Folder);
            Log.WriteShort("----------------------------------------");

            string ELM = "ELM";
            // -------------------------------------------------------------------------------
            // Get Primary Class School Group
            // -------------------------------------------------------------------------------

            AnnounceCallStart("Get LearnerGroups", CallInfo.v3APIs + "Learner/V3/LearnerGroups");

            Call call = new Call(CallInfo.v3APIs + "Learner/V3/LearnerGroups");
            // Execute sends the bearer token and the APIM key. Each reply below is parsed only
            // when ErrorCheck.test accepts it.
            string response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);
            // Stays Guid.Empty if the groups reply fails ErrorCheck. The learner path below is
            // then built with the empty ID instead of stopping the run.
            Guid PCELMExternalID = Guid.Empty;
            if (ErrorCheck.test(response))
            {
                
                ODataResponse<LearnerGroup> cqrs = JsonConvert.DeserializeObject<ODataResponse<LearnerGroup>>(response);

                AnnounceCallEnd("Get LearnerGroups", cqrs.Value.Count);

                foreach (LearnerGroup ca in cqrs.Value)
                {
                    // PRIMARY CLASS 
                    if (ca.GroupType == "PrimaryClass" && ca.ShortName == ELM)
                    {
                        PCELMExternalID = ca.ExternalID;
                        break;
                    }
                }
                // Reached only when the reply passed ErrorCheck but held no matching group.
                if (PCELMExternalID == Guid.Empty)
                {
                    throw new Exception("Couldn't get a Primary Class");
                }
            }
            // -------------------------------------------------------------------------------

            string lmUri = CallInfo.v3APIs + @"LearnerMedicals";
            AnnounceCallStart("Get Learners Medicals", lmUri);

            call = new Call(lmUri);
            response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);

            if (ErrorCheck.test(response))
            {
            }

            // Addresses the group by a composite OData key of ExternalID and GroupType, with
            // GroupType written as a typed enum literal.
            string path = CallInfo.v3APIs + "Learner/V3/LearnerGroups(ExternalID=" + PCELMExternalID.ToString() + ",GroupType=SIMS.GroupTypeEnum'PrimaryClass')/LearnerIdentifiers";
            AnnounceCallStart("Get Learners in " + ELM, path);


            // -------------------------------------------------------------------------------
            // Get ELM Learners V3
            // -------------------------------------------------------------------------------
       
            call = new Call(path);
            LearnerIdentifier ELMLearner = null;
            response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);
            if (ErrorCheck.test(response))
            {
                ODataResponse<LearnerIdentifier> cqrs = JsonConvert.DeserializeObject<ODataResponse<LearnerIdentifier>>(response);

                AnnounceCallEnd("Get Learners in " + ELM, cqrs.Value.Count);
                // An empty list leaves ELMLearner null, and the next check stops the run. If the
                // reply fails ErrorCheck, no check runs and ELMLearner stays null.
                if(cqrs.Value.Count > 0)
                {
                    ELMLearner = cqrs.Value[0];
                }
                if ( ELMLearner == null) { Log.WriteShort(" Learner: None returned"); throw new Exception("No learners returned - not worth continuing"); }
                Log.WriteShort(" Learner: " + ELMLearner.ToString());
            }

            // -------------------------------------------------------------------------------
            // Get Statutory session details
            // -------------------------------------------------------------------------------
            string Start = "2020-06-01T09:00:00Z", End = "2020-06-05T13:00:00z";
            // Start and End are pasted unquoted into the $filter queries below as OData date-time
            // literals.
            Log.WriteShort(" Start: " + Start);
            Log.WriteShort(" End:   " + End);

            AttendanceStatutorySessions ZMorning = null;

            Attendance_Code Present = null;

            Attendance_Code Absent = null;

            AnnounceCallStart("Get the Statutory Attendance Sessions", CallInfo.v3APIs + @"/Attendance/V3/StatutoryAttendanceSessions");

            // Sessions are filtered with ge and le, which include both ends, while the marks query
            // below uses gt and lt. A session starting exactly at Start is therefore read here,
            // but marks whose event start equals Start are not.
            call = new Call(CallInfo.v3APIs + "/Attendance/V3/StatutoryAttendanceSessions?$filter=StartDateTime ge " + Start + " and StartDateTime le " + End);
            response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);

            if (ErrorCheck.test(response))
            {
                ODataResponse<AttendanceStatutorySessions> cqrs = JsonConvert.DeserializeObject<ODataResponse<AttendanceStatutorySessions>>(response);

                AnnounceCallEnd("Get the Statutory Attendance Sessions", cqrs.Value.Count);
                // Saved before the list is used, so the raw reply is on disk even if later steps
                // throw.
                Dump.File(response, Path.Combine(CallInfo.Folder, "AttendanceSessionsV3.json"), "Save attendance Sessions V3");

                // Takes the first session returned; if none come back or the call fails, ZMorning
                // stays null and the run stops before the marks are built.
                foreach (AttendanceStatutorySessions ca in cqrs.Value)
                {
                    ZMorning = ca;
                    break;
                }
            }

            // -------------------------------------------------------------------------------
            // Get the Statutory Attendance Sessions
            // Get the Absence and Attended Codes
            // -------------------------------------------------------------------------------
            AnnounceCallStart("Get the Statutory Attendance Codes", CallInfo.v3APIs + @"/Attendance/V3/AttendanceLookups");

            call = new Call(CallInfo.v3APIs + "/Attendance/V3/AttendanceLookups");
            response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);

            if (ErrorCheck.test(response))
            {
                ODataResponse<Attendance_Code> cqrs = JsonConvert.DeserializeObject<ODataResponse<Attendance_Code>>(response);

                AnnounceCallEnd("Get the Statutory Attendance Codes", cqrs.Value.Count);
                Dump.File(response, Path.Combine(CallInfo.Folder, "AttendanceCodesV3.json"), "Save attendance Codes");

                foreach (Attendance_Code ca in cqrs.Value)
                {
                    // Only school attendance codes are kept; other lookup types are skipped.
                    if (ca.LookupType == "SchoolAttendanceCode")
                    {
                        // Dictionary.Add throws on a repeated ExternalID, and that exception ends
                        // the run.
                        AttCodeLookup.Add(ca.ExternalID, ca.Code);

                        // If several entries share the same code, the last one scanned becomes
                        // Present or Absent.
                        if (ca.Code == "/")
                        {
                            Present = ca;
                        }
                        if (ca.Code == "I")
                        {
                            Absent = ca;
                        }
                    }
                }
            }

            // -------------------------------------------------------------------------------
            // Post outcomes
            // -------------------------------------------------------------------------------

            // Get the marks to check the function is still capturing the right bits
            AnnounceCallStart("Get the Statutory Attendance Session Marks", CallInfo.v3APIs + @"Attendance/v3/AttendanceRecords?$filter=AttendableEventStart gt " + Start + " and AttendableEventStart lt " + End);

            // The reply is only logged and written to a file.
            call = new Call(CallInfo.v3APIs + "Attendance/v3/AttendanceRecords?$filter=AttendableEventStart gt " + Start + " and AttendableEventStart lt " + End);
            response = call.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);

            if (ErrorCheck.test(response))
            {
                ODataResponse<AttendanceRecord> cqrs = JsonConvert.DeserializeObject<ODataResponse<AttendanceRecord>>(response);

                AnnounceCallEnd("Get the Statutory Attendance Session Marks", cqrs.Value.Count);
                Dump.File(response, Path.Combine(CallInfo.Folder, "AttendanceRecordsV3.json"), "Save attendance records");
            }

            // Checked here, after all the reads, so every dump above is already written when the
            // run stops.
            if (ZMorning == null) { Log.WriteShort(" Session: None returned"); throw new Exception("No sessions returned - not worth continuing"); }
            // Z is the present mark built from the "/" lookup. Its event start is the session's
            // StartDateTime converted to text.
            AttendanceRecord Z = new AttendanceRecord(Guid.Empty, true, false, null, null, "Test", ZMorning.StartDateTime.ToString(), ELMLearner, ZMorning, Present);
            // RecordedOn is set two years back, but opt-in serialization leaves it out of JSON and
            // SingleSaveFormat does not write it.
            AttendanceRecord A = new AttendanceRecord(Guid.Empty, false, true, null, DateTime.Now.AddYears(-2), "Test", DateTime.Now.ToString(), ELMLearner, ZMorning, Absent);
            List<AttendanceRecord> records = new List<AttendanceRecord>();

            // A is added first, so the absent mark is posted and checked before the present one.
            records.Add(A);
            records.Add(Z);

            foreach (AttendanceRecord i in records)
            {
                // The requested code ID, kept to compare with the read-back. AttendanceCode is
                // null if that code was not found above, and this line then throws.
                string SaveStatus = i.AttendanceCode.ExternalID.ToString();
                // ------------------------------------------take 1--------------------------------------------------
                AnnounceCallStart("Post Attendance Record: Present is "+i.Present, CallInfo.v3APIs + @"/Attendance/v3/AttendanceRecords"); 
                string body = i.SingleSaveFormat();
                Call post = new Call(CallInfo.v3APIs + @"/Attendance/V3/AttendanceRecords");
                // The reply is parsed as the created record, and its ExternalID drives the
                // read-back.
                response = post.Post(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key, body);
                AttendanceRecord created = JsonConvert.DeserializeObject<AttendanceRecord>(response);

                // When the reply deserializes to null, no read-back happens and nothing more is
                // logged for this record.
                if (created != null)
                {
                    // Addresses the single record by its key in parentheses.
                    string getCallForCreated = CallInfo.v3APIs + @"Attendance/v3/AttendanceRecords(" + created.ExternalID.ToString() + ")";
                    // check it was created correctly
                    AnnounceCallStart("Get Attendance Record: Present is " + i.Present, getCallForCreated);

                    Call check = new Call(getCallForCreated);
                    response = check.Execute(callInfo.bearerToken.Token, httpClient, callInfo.arq.OCP_APIM_Key);
                    AttendanceRecord confirm = JsonConvert.DeserializeObject<AttendanceRecord>(response);

                    if (confirm != null)
                    {
                        string SavedStatus = confirm.AttendanceCode.ExternalID.ToString();

                        // Both sides come from Guid.ToString, so an identical GUID yields
                        // identical text.
                        if (SavedStatus == SaveStatus)
                        {
                            Log.WriteShort("Saved mark as requested: " + SavedStatus);
                        }
                        else
                        {
                            Log.WriteShort("Fail: Mark requested: " + SaveStatus + "; got " + SavedStatus);
                        }

                        // The time shown runs from the read-back's AnnounceCallStart, because that
                        // call reset the stopwatch, so the POST's time is not included.
                        AnnounceCallEnd("Post Attendance Record", 1);
                        // --------------------------------------------------------------------------------
                    }
                    else
                    {
                        Log.WriteShort("Failed to retrieved saved mark");
                    }
                }
                // -------------------------------------------done take 1---------------------------------------------
            }




            Log.WriteShort("Test Ends");
            Log.WriteShort("----------------------------------------");
        }

        /// <summary>
        /// Logs the call name and URI, then restarts the shared stopwatch from zero.
        /// </summary>
        static void AnnounceCallStart(string name, string call)
        {
            Log.WriteShort("");
            Log.WriteShort(name);
            Log.WriteShort(call);
            watch.Reset();
            watch.Start();
        }

        /// <summary>
        /// Stops the stopwatch and logs the time since the last AnnounceCallStart. The item count
        /// comes from the caller and is not measured here.
        /// </summary>
        public static void AnnounceCallEnd(string name, int count)
        {
            watch.Stop();
            Log.WriteShort("Time Taken:     " + watch.ElapsedMilliseconds.ToString() + " ms");
            Log.WriteShort("Items returned: " + count.ToString());
            Log.WriteShort("End of:" + name);
            Log.WriteShort("");
        }

        /// <summary>
        /// Not called by this program.
        /// </summary>
        public static void WaitOne()
        {
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Filled while scanning lookups, mapping each code's ExternalID to its Code. Being static,
        /// its entries last for the whole process.
        /// </summary>
        public static Dictionary<Guid, string> AttCodeLookup = new Dictionary<Guid, string>();

        /// <summary>
        /// Holds the endpoint base, output paths and credentials. Instance fields carry
        /// authentication, while static fields carry locations.
        /// </summary>
        public class CallInfo
        {
            /// <summary>
            /// Base URI for every call; the environment variable overrides the built-in default.
            /// </summary>
            public static string v3APIs = Environment.GetEnvironmentVariable("ATTENDANCE_V3APIS") ?? "https://seli00apm01.azure-api.net/ssli01/";

            /// <summary>
            /// Must run before DoTest, because it sets Folder, fills arq and builds the token.
            /// </summary>
            public void SetCredentialsPostV2Upgrade()
            {
                // Overwrites the static Folder initializer, so the dumps and the logged output
                // folder both use this path.
                Folder = @"c:\temp\SIMSTestNorvelor";
                // Replaces the instance created by the field initializer.
                arq = new AuthRequest();

                bearerToken = null;
                arq.Scopes = "partnerserverapplication partner";
                // The token endpoint can be overridden by an environment variable, in the same way
                // as v3APIs.
                arq.STS = Environment.GetEnvironmentVariable("ATTENDANCE_STS") ?? "https://sts.sims.co.uk/connect/token";

                arq.OCP_APIM_Key = "<OCP_APIM_KEY>";

                arq.Client_ID = "<CLIENT_ID>";
                arq.Organisation_ID = "<ORGANISATION_ID>";
                arq.Secret = "<CLIENT_SECRET>";

                // Built after every arq field is set and with the shared client, so whatever it
                // reads from arq is complete.
                bearerToken = new BearerToken(arq, httpClient);
            }

            public AuthRequest arq = new AuthRequest();

            public BearerToken bearerToken = null;

            /// <summary>
            /// Replaced by SetCredentialsPostV2Upgrade before DoTest reads it.
            /// </summary>
            public static string Folder = @"c:\temp\SIMSTestv3nNorvelor";

            /// <summary>
            /// Read by DoTest and assigned to Log.LogFile.
            /// </summary>
            public static string LogFile = @"c:\temp\SIMS8nTestNorvelor.log";
        }

    }
}
