/*
 * Bridges the app's C# side and a JavaScript rule script that runs in a Jint engine.
 * InitializeJavaScriptEngine loads the script, defines thin global wrapper functions around the
 * script's TorrolixScripts object and calls init. The other bridge methods take that engine and
 * either invoke a wrapper or execute a TorrolixScripts expression directly. Returned values are
 * read from the completion value and turned by ToObject into object arrays and ExpandoObjects,
 * which the Parse methods map onto CustomFieldDefinition, CustomFieldValue and ValidateResponse
 * objects. Most calls catch and log their own exceptions and fall back to false, null, an empty
 * string or an empty list, while all state between calls lives in the engine itself.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;
using Jint;
using Jint.Native;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.core.jint
{
	public class JintHelper
	{
		/// <summary>
		/// Creates a fresh engine, loads the supplied script, defines the global wrappers and then
		/// runs init. The order matters: init calls TorrolixScripts.init, which exists only after
		/// the script has run, while the wrappers look up TorrolixScripts only when they are
		/// called. Any exception along the way is logged and the partly set-up engine is still
		/// returned, so a non-null result does not prove that initialization succeeded.
		/// </summary>
		public static Engine InitializeJavaScriptEngine(string script, object callback) 
		{
			Engine engine = null;

            engine = new Engine();

            try
            {
                JintHelper helper = new JintHelper();
                // Binds a JintHelper instance as the script global console; the
                // setCurrentCardTransaction wrapper below calls console.log on it.
                engine.SetValue("console", helper);
                // Explicit Func variables give SetValue a concrete delegate type. Binding them as
                // parseInt and parseFloat replaces the script built-ins, so script code gets 0
                // instead of NaN for text that does not parse (see ParseInt and ParseFloat).
                Func<string, int> parseInt = ParseInt;
                Func<string, double> parseFloat = ParseFloat;
                engine.SetValue("parseInt", parseInt);
                engine.SetValue("parseFloat", parseFloat);
                // The supplied script runs first and must define the global TorrolixScripts object
                // that every wrapper below forwards to.
                engine.Execute(script);
                // Each wrapper is a one-line global function that forwards its arguments to
                // TorrolixScripts, so host code can reach it by name through engine.Invoke or
                // Execute. Wrappers written with return pass the script's value back; the others
                // yield undefined.
                engine.Execute("function init(container, homeCurrency, httpClient, appCallback, twoLetterISOLanguageName){ TorrolixScripts.init(container,homeCurrency, httpClient, appCallback, twoLetterISOLanguageName); }");
                engine.Execute(
                    "function setOrganizationAndCategory(organizationId, categoryClassName, category){ TorrolixScripts.setOrganizationAndCategory(organizationId, categoryClassName, category); }");
                engine.Execute("function setValue(key, value){ TorrolixScripts.setValue(key, value); }");
                engine.Execute("function setListValue(key, value){ TorrolixScripts.setListValue(key, value); }");
                engine.Execute("function setCurrentValues(customFieldValues){ TorrolixScripts.setCurrentValues(customFieldValues); }");
                engine.Execute("function getCurrentValues(){ return TorrolixScripts.getCurrentValues(); }");
                // setContainer, the getCurrent wrappers and the two callback toggles read or write
                // TorrolixScripts properties directly instead of calling script methods.
                engine.Execute("function setContainer(value){ TorrolixScripts.currentContainer = value; }");
                engine.Execute("function clearFieldValues(){ TorrolixScripts.clearFieldValues(); }");
                engine.Execute("function getCurrentContainer(){ return TorrolixScripts.currentContainer; }");
                engine.Execute("function getCurrentOrganizationId(){ return TorrolixScripts.currentOrganizationId; }");
                engine.Execute("function getCurrentCategoryClassName(){ return TorrolixScripts.currentCategoryClassName; }");
                engine.Execute("function getCurrentScript(){ return TorrolixScripts.currentScript; }");
                engine.Execute("function getCurrentCategory(){ return TorrolixScripts.currentCategory; }");
                engine.Execute("function disableCallbacks(){ TorrolixScripts.disableCallbacks = true; }");
                engine.Execute("function enableCallbacks(){ TorrolixScripts.disableCallbacks = false; }");
                engine.Execute("function populateContainerObject(object){ TorrolixScripts.populateContainerObject(object); }");
                engine.Execute("function loadFromContainerObject(object){ TorrolixScripts.loadFromContainerObject(object); }");
                engine.Execute("function getCustomField(definitionId){ TorrolixScripts.getCustomField(definitionId); }");
                engine.Execute("function loadExternalReceipt(id, receiptType, ignorePopulatedFields){ TorrolixScripts.loadExternalReceipt(id, receiptType, ignorePopulatedFields); }");
                engine.Execute("function shouldStartOCR(ignorePopulatedFields){ return TorrolixScripts.shouldStartOCR(ignorePopulatedFields); }");
                engine.Execute("function loadFromOCRResponse(response, ignorePopulatedFields){ TorrolixScripts.loadFromOCRResponse(response, ignorePopulatedFields); }");
                engine.Execute("function loadFromCardTransaction(object){ TorrolixScripts.loadFromCardTransaction(object); }");
                engine.Execute("function stopOCR(){ TorrolixScripts.stopOCR(); }");
                engine.Execute("function setCurrentCardTransaction( transaction ){ console.log( 'SetCurrentCardTransaction called' + transaction ); TorrolixScripts.currentCardTransaction = transaction; }");
                engine.Execute("function carTypeUpdated(carType){ TorrolixScripts.carTypeUpdated(carType); }");
                engine.Execute(
                    " function getCustomFieldByTranslationKey(key){ TorrolixScripts.getCustomFieldByTranslationKey(key); }");
                engine.Execute(
                    " function translate(translationKey, locale, containerObject){ TorrolixScripts.translate(translationKey, locale, containerObject); }");
                // init receives, in order: the EXPENSE_RECORD container, the person's home
                // currency, a JintHttpClient tied to this engine, the caller's callback object and
                // the device's two-letter language code. If CoreFacade.Instance.Person is null,
                // reading HomeCurrency throws, the catch below logs it and init never runs.
                object[] args = { CustomFieldContainerType.EXPENSE_RECORD, CoreFacade.Instance.Person.HomeCurrency,
                    new JintHttpClient(engine), callback, Constants.TWO_LETTER_DEVICE_LANG };
                engine.Invoke("init", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("Initializing new Jint exception: " + ex.Message);
            }

			return engine;
		}

        /// <summary>
        /// Echo helper that logs the input and returns it with " extra" appended, so "abc" comes
        /// back as "abc extra".
        /// </summary>
        public static string callback(string val)
        {
            Utilities.WriteLine("Got: " + val + " in callback");
            return val + " extra";
        }

        /// <summary>
        /// Json.NET deserializes without a target type here, so objects and arrays come back as
        /// JObject and JArray and scalars as JValue rather than as app classes.
        /// </summary>
        public static object FromJson(string data)
        {
            return JsonConvert.DeserializeObject(data);
        }

        /// <summary>
        /// Hands the organisation id, category class name and category object to the script's
        /// setOrganizationAndCategory. It returns true only when the invoke completes without
        /// throwing; the other bool-returning Set, Load and Populate methods below use the same
        /// pattern.
        /// </summary>
        public static bool SetOrganisationAndCategoryName(Engine engine, string organisationId, string expenseCategoryClassName, ExpenseCategory category)
        {
            var result = false;
            try
            {
                
                object[] args = new object[3] { organisationId, expenseCategoryClassName, category };
                engine.Invoke("setOrganizationAndCategory", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetOrginsationAndCategoryName failed: " + ex.Message);
            }
            return result;
		}

        /// <summary>
        /// Passes the transaction object as-is to the wrapper, which logs it through console.log
        /// and stores it in TorrolixScripts.currentCardTransaction.
        /// </summary>
        public static bool SetCurrentCardTransaction(Engine engine, CardTransaction transaction)
        {
            var result = false;
            try
            {
                object[] args = new object[1] { transaction };
                engine.Invoke("setCurrentCardTransaction", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetCurrentCardTransaction failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Passes the container as its enum member name, for example EXPENSE_RECORD, because the
        /// wrapper stores whatever it gets in TorrolixScripts.currentContainer. GetCurrentContainer
        /// reads that same property back.
        /// </summary>
        public static bool SetContainer(Engine engine, CustomFieldContainerType container)
        {
            var result = false;
            try
            {
                object[] args = new object[] { container.ToString() };
                engine.Invoke("setContainer", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetContainer failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the global wrapper as a statement instead of through Invoke; the result is true
        /// when the script completes without throwing.
        /// </summary>
        public static bool ClearFieldValues(Engine engine)
        {
            var result = false;
            try
            {
                engine.Execute("clearFieldValues();");
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("ClearFieldValues failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads all field definitions from the script. ToObject turns a script array into object[]
        /// and each script object into an ExpandoObject, which is the shape
        /// ParseCustomFieldDefinitions expects. A null engine returns the empty list. A completion
        /// value that is not an array becomes null after the as cast, and the parser catches that
        /// failure and returns an empty list.
        /// </summary>
        public static IList<CustomFieldDefinition> GetCustomFieldDefinitions(Engine engine)
        {

            // Starts as an empty list so that a null engine or a failed call still gives the
            // caller a usable, empty result.
            IList<CustomFieldDefinition> definitions = new List<CustomFieldDefinition>();
            try
            {
                if (engine != null)
                {
                    // Execute returns the engine, and GetCompletionValue then yields the value of
                    // the last evaluated expression, here the script's return value.
                    var script = engine.Execute("TorrolixScripts.getCustomFields();");
                    var result = script.GetCompletionValue();
                    var test = result.ToObject() as object[];
                    definitions = ParseCustomFieldDefinitions(test);

                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCustomFieldsDefinition exception: " + ex.Message);
            }

            return definitions;
        }

        /// <summary>
        /// Looks up one definition by id. The single converted object is wrapped in a one-element
        /// array so the list parser can be reused, and a definition is returned only when exactly
        /// one comes back. An undefined, null or non-object result makes the parser fail
        /// internally, which gives null here. There is no engine null check, so a null engine ends
        /// in the catch and also returns null.
        /// </summary>
        public static CustomFieldDefinition GetCustomField(Engine engine, string definitionId)
        {

            CustomFieldDefinition definition = null;

            try
            {
                // The id is escaped before it goes between single quotes, so an id such as a'b
                // becomes 'a\'b' in the script text instead of ending the literal early.
                var script = engine.Execute(String.Format("TorrolixScripts.getCustomField('{0}');", EscapeScriptString(definitionId)));
                var result = script.GetCompletionValue();
                var test = result.ToObject();
                object[] definitions = new object[1] { test };
                IList<CustomFieldDefinition> defs = new List<CustomFieldDefinition>();
                defs = ParseCustomFieldDefinitions(definitions);
                if (defs.Count == 1) {
                    definition = defs[0];
                }

            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCustomField exception: " + ex.Message);
            }

            return definition;
        }

        /// <summary>
        /// Follows the same flow as GetCustomField, but calls TorrolixScripts.getCustomFieldByKey
        /// directly; init defines no global wrapper for it.
        /// </summary>
        public static CustomFieldDefinition GetCustomFieldByKey(Engine engine, string key)
        {
            CustomFieldDefinition definition = null;

            try
            {
                var script = engine.Execute(String.Format("TorrolixScripts.getCustomFieldByKey('{0}');", EscapeScriptString(key)));
                var result = script.GetCompletionValue();
                var test = result.ToObject();
                object[] definitions = new object[1] { test };
                IList<CustomFieldDefinition> defs = new List<CustomFieldDefinition>();
                defs = ParseCustomFieldDefinitions(definitions);
                if (defs.Count == 1)
                {
                    definition = defs[0];
                }

            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCustomFieldByKey exception: " + ex.Message);
            }

            return definition;
        }

        /// <summary>
        /// The compiler picks this overload for string values. Both overloads forward key and value
        /// to the script's setValue and report failure only through the log line.
        /// </summary>
        public static void SetValue(Engine engine, string key, string value)
        {
            try
            {
                object[] args = new object[2] { key, value };
                engine.Invoke("setValue", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetValue exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Numbers, booleans, CLR objects and other non-string values go through this overload and
        /// are converted by Jint when invoked.
        /// </summary>
        public static void SetValue(Engine engine, string key, object value)
        {
            try
            {
                object[] args = new object[2] { key, value };
                engine.Invoke("setValue", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetValue exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends list values to setListValue instead of setValue; the script decides how the value
        /// is stored.
        /// </summary>
        public static void SetListValue(Engine engine, string key, object value)
        {
            try
            {
                object[] args = new object[2] { key, value };
                engine.Invoke("setListValue", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("SetListValue exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns "" when the engine is null or the call throws, but null when the completion
        /// value is not a string, because of the as cast. GetCurrentOrganizationId and
        /// GetCurrentCategoryClassName below follow the same rules.
        /// </summary>
        public static string GetCurrentContainer(Engine engine)
        {
            var result = "";

            try
            {
                if (engine != null)
                {
                    var script = engine.Execute("getCurrentContainer();");
                    result = script.GetCompletionValue().ToObject() as string;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentContainer exception: " + ex.Message);
            }
            return result;
        }

        public static string GetCurrentOrganizationId(Engine engine)
        {
            var result = "";
            
            try
            {
                if (engine != null)
                {
                    var script = engine.Execute("getCurrentOrganizationId();");
                    result = script.GetCompletionValue().ToObject() as string;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentOrganizationId exception: " + ex.Message);
            }
            return result;
        }

        public static string GetCurrentCategoryClassName(Engine engine)
        {
            var result = "";
            
            try
            {
                if (engine != null)
                {
                    var script = engine.Execute("getCurrentCategoryClassName();");
                    result = script.GetCompletionValue().ToObject() as string;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentCategoryClassName exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// The result survives the as cast only if it unwraps to an ExpenseCategory CLR object;
        /// anything else, including a plain script object, gives null.
        /// </summary>
        public static ExpenseCategory GetCurrentCategory(Engine engine)
        {
            ExpenseCategory ret = null;

            try
            {
                if (engine != null)
                {
                    var script = engine.Execute("getCurrentCategory();");
                    ret = script.GetCompletionValue().ToObject() as ExpenseCategory;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentCategory exception: " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Passes the list itself as the single argument to setCurrentValues; failures are only
        /// logged.
        /// </summary>
        public static void SetCurrentValues(Engine engine, IList<CustomFieldValue> values)
        {
            Utilities.WriteLine("SetCurrentValues called");

            try
            {
                object[] args = new object[1] { values };
                engine.Invoke("setCurrentValues", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("setCurrentValues exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets TorrolixScripts.disableCallbacks to false through the wrapper; a null engine does
        /// nothing.
        /// </summary>
        public static void EnableCallbacks(Engine engine)
        {
            try
            {
                if (engine != null)
                {
                    engine.Execute("enableCallbacks();");
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentOrganizationId exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Counterpart of EnableCallbacks: the flag stays true in the engine until enableCallbacks
        /// runs.
        /// </summary>
        public static void DisableCallbacks(Engine engine)
        {
            try
            {
                if (engine != null)
                {
                    engine.Execute("disableCallbacks();");
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCurrentOrganizationId exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the container object to the script's loadFromContainerObject; the returned bool
        /// only says that the call did not throw.
        /// </summary>
        public static bool LoadFromContainerObject(Engine engine, object container)
        {
            var result = false;
            Utilities.WriteLine("LoadFromContainerObject called");

            try
            {
                object[] args = new object[1] { container };
                engine.Invoke("loadFromContainerObject", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("LoadFromContainerObject exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Forwards the card transaction to loadFromCardTransaction and returns true when the
        /// invoke does not throw.
        /// </summary>
        public static bool LoadFromCardTransaction(Engine engine, CardTransaction cardTransaction)
        {
            var result = false;
            Utilities.WriteLine("LoadFromCardTransaction called");

            try
            {
                object[] args = new object[1] { cardTransaction };
                engine.Invoke("loadFromCardTransaction", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("LoadFromCardTransaction exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Forwards the container object to the script's populateContainerObject; the bool only
        /// reports whether the invoke threw.
        /// </summary>
        public static bool PopulateContainerObject(Engine engine, object container)
        {
            var result = false;
            Utilities.WriteLine("PopulateContainerObject called");

            try
            {
                object[] args = new object[1] { container };
                engine.Invoke("populateContainerObject", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("PopulateContainerObject exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// ignorePopulatedFields defaults to false here, while ShouldStartOCR and
        /// LoadFromOCRResponse default it to true.
        /// </summary>
        public static void LoadExternalReceipt(Engine engine, string id, string receiptType, bool ignorePopulatedFields = false)
        {
            try
            {
                object[] args = new object[3] { id, receiptType, ignorePopulatedFields };
                engine.Invoke("loadExternalReceipt", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("loadExternalReceipt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// AsBoolean throws when the script returns anything other than a boolean, for example
        /// undefined. That exception, like any other, leaves the result false.
        /// </summary>
        public static bool ShouldStartOCR(Engine engine, bool ignorePopulatedFields = true)
        {
            var res = false;

            try
            {
                object[] args = new object[1] { ignorePopulatedFields };
                res = engine.Invoke("shouldStartOCR", args).AsBoolean();
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("shouldStartOCR failed: " + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Runs the stopOCR wrapper; errors are logged and not reported to the caller.
        /// </summary>
        public static void StopOCR(Engine engine)
        {
            try
            {
                engine.Execute("stopOCR();");
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("stopOCR failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the OCR response object and the flag through Invoke; errors are only logged.
        /// </summary>
        public static void LoadFromOCRResponse(Engine engine, OCRResponse response, bool ignorePopulatedFields = true)
        {
            try
            {
                object[] args = new object[2] { response, ignorePopulatedFields };
                engine.Invoke("loadFromOCRResponse", args);
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("loadFromOCRResponse failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the script's validate with the id written into the script text as a plain integer,
        /// for example TorrolixScripts.validate( 42 );. If Execute or the conversion throws, the
        /// caller gets a list with one INTERNAL entry that carries the exception message. If the
        /// script returns a non-array, the as cast gives null and ParseValidateResponse returns an
        /// empty list instead, so an empty result alone does not show that validation ran.
        /// </summary>
        public static IList<ValidateResponse> Validate(Engine engine, int currentId)
        {
            IList<ValidateResponse> response = new List<ValidateResponse>();
            
            try
            {
                response = ParseValidateResponse(engine.Execute(String.Format("TorrolixScripts.validate( {0} );", currentId)).GetCompletionValue().ToObject() as object[]);
                
            }
            catch (Exception ex)
            {
                response.Add(new ValidateResponse { Error = ValidateResponse.ErrorCode.INTERNAL, ErrorText = ex.Message });
                Utilities.WriteLine("validate failed: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Backs the script's parseInt. Int32.Parse accepts only surrounding whitespace, an
        /// optional sign and digits in the current culture, so "42" gives 42, while "42.5", "abc",
        /// "" and null all end in the catch and give 0.
        /// </summary>
        public static int ParseInt(string value)
        {
            try
            {
                return Int32.Parse(value);
            }
            catch
            {

            }
            return 0;
        }

        /// <summary>
        /// Backs the script's parseFloat. Parsing uses the invariant culture, so "1.5" is 1.5 on
        /// every device; text that does not parse, and null, give 0.0.
        /// </summary>
        public static double ParseFloat(string value)
        {
            try
            {
                return Double.Parse(value, CultureInfo.InvariantCulture);
            }
            catch
            {

            }
            return 0.0;
        }

        /// <summary>
        /// Rounds finite values with Math.Round, which by default rounds halves to the nearest even
        /// number: 2.5 gives 2 and 3.5 gives 4. NaN and infinities are logged and returned
        /// unchanged.
        /// </summary>
        public static double Round(double value)
        {
            if (double.IsNaN(value))
            {
                Utilities.WriteLine("Math.Round can't handle NaN double values");
            }
            else if (double.IsInfinity(value))
            {
                Utilities.WriteLine("Math.Round can't handle Infinity double values");
            }
            else if (double.IsNegativeInfinity(value))
            {
                Utilities.WriteLine("Math.Round can't handle -Infinity double values");
            }
            else if (double.IsPositiveInfinity(value))
            {
                Utilities.WriteLine("Math.Round can't handle +Infinity double values");
            }
            else
            {
                return Math.Round(value);
            }
            return value;
        }

        /// <summary>
        /// Reads the script's current field values in the same way GetCustomFieldDefinitions reads
        /// definitions. With no engine null check, a null engine lands in the catch and returns the
        /// empty list.
        /// </summary>
        public static IList<CustomFieldValue> GetCurrentValues(Engine engine)
        {

            IList<CustomFieldValue> values = new List<CustomFieldValue>();

            try
            {
                var script = engine.Execute("TorrolixScripts.getCurrentValues();");
                var result = script.GetCompletionValue();
                var test = result.ToObject() as object[];
                values = ParseCustomValues(test);
                Utilities.WriteLine("what do we have");

            }
            catch (Exception ex)
            {
                Utilities.WriteLine("getCurrentValues exception: " + ex.Message);
            }

            return values;
        }

        /// <summary>
        /// Returns TorrolixScripts.currentScript as converted by ToObject, or null when the call
        /// fails; exceptions are swallowed without logging.
        /// </summary>
        public static Object GetCurrentScript(Engine engine)
        {
            try
            {
                var script = engine.Execute("getCurrentScript();");
                var result = script.GetCompletionValue();
                var test = result.ToObject();
                return test;

            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Converts each ExpandoObject in the array into a CustomFieldValue, copying only the keys
        /// that are present. Each typed field is cast in its own try, so one bad value leaves that
        /// property at its default while the rest of the element still parses. An element that is
        /// not an ExpandoObject makes properties null, ContainsKey then throws, and the outer catch
        /// returns only the values built before it. A null array gives an empty list.
        /// </summary>
        private static IList<CustomFieldValue> ParseCustomValues(object[] values)
        {
            IList<CustomFieldValue> ret = new List<CustomFieldValue>();

            try
            {
                for (int i = 0; i < values.Length; ++i)
                {
                    CustomFieldValue custValue = new CustomFieldValue();

                    // ExpandoObject implements IDictionary<string, object>, so the as cast gives a
                    // dictionary view of its properties, or null for any other element type.
                    IDictionary<string, object> properties = values[i] as ExpandoObject;

                    if (properties.ContainsKey("key"))
                    {
                        custValue.Key = properties["key"] as string;
                    }

                    if (properties.ContainsKey("id"))
                    {
                        custValue.Id = properties["id"] as string;
                    }

                    if (properties.ContainsKey("fieldDefinitionId"))
                    {
                        custValue.FieldDefinitionId = properties["fieldDefinitionId"] as string;
                    }

                    if (properties.ContainsKey("stringValue"))
                    {
                        custValue.StringValue = properties["stringValue"] as string;
                    }

                    if (properties.ContainsKey("integerValue"))
                    {
                        try
                        {
                            // Script numbers arrive as boxed doubles, so the value is unboxed as
                            // double first and then truncated: 3.0 gives 3 and 3.9 gives 3.
                            // Unboxing straight to int would throw on a boxed double.
                            custValue.IntValue = (int)(double)properties["integerValue"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("doubleValue"))
                    {
                        try
                        {
                            custValue.DoubleValue = (double)properties["doubleValue"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("dateValue"))
                    {
                        try
                        {
                            // DateTime.Parse uses the current culture. A missing or non-string
                            // value, which is null after the as cast, throws and leaves DateValue
                            // unchanged.
                            custValue.DateValue = DateTime.Parse(properties["dateValue"] as string);
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("booleanValue"))
                    {
                        try
                        {
                            // A value that is not a boxed bool throws on unboxing and is ignored,
                            // leaving BooleanValue unchanged.
                            custValue.BooleanValue = (bool)properties["booleanValue"];
                        }
                        catch
                        {

                        }
                    }

                    ret.Add(custValue);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("ParseCustomValues exception: {0}: ", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Builds CustomFieldDefinition objects from script objects, copying each known key only
        /// when present; GetCustomField and the other single lookups reuse it with a one-element
        /// array. Most field-level failures are contained in small try blocks, but three cases end
        /// the loop early: a dataType that does not parse returns at once, a non-ExpandoObject
        /// element throws on ContainsKey, and a non-boolean userUpdated, disabled, showSpinner or
        /// setActive throws outside any inner try. In each case only the definitions already added
        /// are returned.
        /// </summary>
        public static IList<CustomFieldDefinition> ParseCustomFieldDefinitions(object[] definitions) 
        {
            IList<CustomFieldDefinition> ret = new List<CustomFieldDefinition>();

            try
            {

                for (int i = 0; i < definitions.Length; ++i)
                {
                    CustomFieldDefinition custDef = new CustomFieldDefinition();

                    IDictionary<string, object> properties = definitions[i] as ExpandoObject;

                    // These strings stay empty when their keys are missing, and ParseEnum then
                    // throws on "" in the shared enum block below.
                    var container = "";
                    var dataType = "";
                    var controlType = "";
                    var type = "";

                    if (properties.ContainsKey("id"))
                    {
                        custDef.Id = properties["id"] as string;
                    }

                    if (properties.ContainsKey("container"))
                    {
                        container = properties["container"] as string;
                    }

                    if (properties.ContainsKey("name"))
                    {
                        custDef.Name = properties["name"] as string;
                    }

                    if (properties.ContainsKey("dataType"))
                    {
                        dataType = properties["dataType"] as string;
                        try
                        {
                            // Parsing ignores case, so "string" and "STRING" both map to STRING.
                            // DataType has to be set before the selectedValue switch below, which
                            // branches on it.
                            custDef.DataType = ParseEnum<CustomFieldDataType>(dataType);
                        }
                        catch (Exception ex)
                        {
                            Utilities.WriteLine("Failed to parse CustomField data type: " + ex.Message);
                            // Returning here drops this definition and every later one, while
                            // those already in ret are kept.
                            return ret;
                        }
                    }
                    if (properties.ContainsKey("key"))
                    {
                        // The script's key property is the text that gets parsed into the
                        // CustomFieldType below.
                        type = properties["key"] as string;
                    }

                    if (properties.ContainsKey("controlType"))
                    {
                        controlType = properties["controlType"] as string;

                    }
                    // All three parses share one try, so a failure stops at the first bad value.
                    // An unknown container leaves Type and ControlType unset as well, while a bad
                    // controlType still keeps Container and Type.
                    try
                    {
                        custDef.Container = ParseEnum<CustomFieldContainerType>(container);
                        custDef.Type = ParseEnum<CustomFieldType>(type);
                        custDef.ControlType = ParseEnum<CustomFieldControlType>(controlType);
                    }
                    catch
                    {

                    }

                    // selectedValue is always stored as a string, whatever the data type. A JValue
                    // is unwrapped through its Value; otherwise the raw converted value is read
                    // according to DataType. A cast that fails is logged with the field's name and
                    // id and leaves SelectedValue unset.
                    if (properties.ContainsKey("selectedValue"))
                    {
                        switch (custDef.DataType)
                        {
                            case CustomFieldDataType.BOOLEAN:
                                try
                                {
                                    var boolValue = properties["selectedValue"] as JValue;
                                    if (boolValue != null)
                                    {
                                        custDef.SelectedValue = boolValue.Value?.ToString();
                                    }
                                    else
                                    {
                                        if (custDef.Type == CustomFieldType.CUSTOM)
                                        {
                                            custDef.SelectedValue = (string)properties["selectedValue"];
                                        }
                                        else
                                        {
                                            var value = (bool)properties["selectedValue"];
                                            custDef.SelectedValue = value.ToString();
                                        }
                                    }
                                }
                                catch
                                {
                                    Utilities.WriteLine("ParseCustomFieldDefinitions: Boolean {0} - {1}", custDef.Name, custDef.Id);
                                }
                                break;

                            case CustomFieldDataType.DATE:
                                try
                                {

                                    var dateTimeValue = properties["selectedValue"] as JValue;
                                    if (dateTimeValue != null)
                                    {
                                        // Dates are written as "yyyy-MM-dd HH:mm:ss" with 24-hour
                                        // time; a JValue whose Value is not a DateTime throws here
                                        // and is logged.
                                        custDef.SelectedValue = ((DateTime)dateTimeValue.Value).ToString("yyyy-MM-dd HH:mm:ss");

                                    }
                                    else
                                    {
                                        var value = (DateTime)properties["selectedValue"];
                                        // DateTime.MinValue counts as no selection and leaves
                                        // SelectedValue unset.
                                        if (value != DateTime.MinValue)
                                        {
                                            custDef.SelectedValue = value.ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                                catch
                                {
                                    Utilities.WriteLine("ParseCustomFieldDefinitions: Date {0} - {1}", custDef.Name, custDef.Id);
                                }

                                break;

                            case CustomFieldDataType.DOUBLE:
                                try
                                {
                                    var doubleValue = properties["selectedValue"] as JValue;
                                    if (doubleValue != null)
                                    {
                                        custDef.SelectedValue = doubleValue.Value?.ToString();
                                    }
                                    else
                                    {
                                        if (custDef.Type == CustomFieldType.CUSTOM)
                                        {
                                            custDef.SelectedValue = properties["selectedValue"].ToString();
                                        }
                                        else
                                        {
                                            var value = (double)properties["selectedValue"];
                                            // double.ToString uses the current culture, so 2.5 can
                                            // become "2,5" on devices whose culture uses a decimal
                                            // comma.
                                            custDef.SelectedValue = value.ToString();
                                        }
                                    }
                                }
                                catch
                                {
                                    Utilities.WriteLine("ParseCustomFieldDefinitions: Double {0} - {1}", custDef.Name, custDef.Id);
                                }
                                break;

                            case CustomFieldDataType.INTEGER:
                                try
                                {
                                    var intValue = properties["selectedValue"] as JValue;
                                    if (intValue != null)
                                    {
                                        custDef.SelectedValue = intValue.Value?.ToString();
                                    }
                                    else
                                    {
                                        if (custDef.Type == CustomFieldType.CUSTOM)
                                        {
                                            custDef.SelectedValue = properties["selectedValue"].ToString();
                                        }
                                        else
                                        {
                                            // Uses the same double-then-int unboxing as
                                            // ParseCustomValues, so both 7.0 and 7.9 become "7".
                                            var value = (int)(double)properties["selectedValue"];
                                            custDef.SelectedValue = value.ToString();
                                        }
                                    }
                                }
                                catch
                                {
                                    Utilities.WriteLine("ParseCustomFieldDefinitions: Integer {0} - {1}", custDef.Name, custDef.Id);
                                }
                                break;

                            case CustomFieldDataType.STRING:
                                try
                                {
                                    var strValue = properties["selectedValue"] as JValue;
                                    if (strValue != null)
                                    {
                                        // as string leaves SelectedValue null, without throwing,
                                        // when the stored value is not a string.
                                        custDef.SelectedValue = strValue.Value as string;
                                    }
                                    else
                                    {
                                        custDef.SelectedValue = properties["selectedValue"] as string;
                                    }
                                }
                                catch
                                {
                                    Utilities.WriteLine("ParseCustomFieldDefinitions: String {0} - {1}", custDef.Name, custDef.Id);
                                }
                                break;
                        }

                    }

                    if (properties.ContainsKey("mandatory"))
                    {
                        // mandatory, visible and hidden each ignore non-boolean values through
                        // their own try and keep the property's default.
                        try
                        {
                            custDef.Mandatory = (bool)properties["mandatory"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("visible"))
                    {
                        try
                        {
                            custDef.Visible = (bool)properties["visible"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("hidden"))
                    {
                        try
                        {
                            custDef.Hidden = (bool)properties["hidden"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("sortOrder"))
                    {
                        try
                        {
                            // sortOrder uses the same double-then-int truncation, so 2.0 gives 2
                            // and 2.7 also gives 2.
                            custDef.SortOrder = (int)(double)properties["sortOrder"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("categoryClassType"))
                    {
                        custDef.CategoryClassType = properties["categoryClassType"] as string;
                    }

                    if (properties.ContainsKey("listKey"))
                    {
                        // The script's listKey property is stored in ListId.
                        custDef.ListId = properties["listKey"] as string;
                    }

                    if (properties.ContainsKey("customKey"))
                    {
                        custDef.CustomKey = properties["customKey"] as string;
                    }

                    if (properties.ContainsKey("containerObjectProperty"))
                    {
                        custDef.ContainerObjectProperty = properties["containerObjectProperty"] as string;
                    }

                    if (properties.ContainsKey("translationKey"))
                    {
                        custDef.TranslationKey = properties["translationKey"] as string;
                    }

                    if (properties.ContainsKey("hintError"))
                    {
                        custDef.HintError = properties["hintError"] as string;
                    }

                    if (properties.ContainsKey("onChange"))
                    {
                        // The as cast keeps a handler only when the converted value is a
                        // Func<JsValue, JsValue[], JsValue>, the delegate shape that OnClick,
                        // OnClickResponse and OnSearch below call; any other value stores null.
                        custDef.OnChange = properties["onChange"] as Func<JsValue, JsValue[], JsValue>;
                    }

                    if (properties.ContainsKey("userUpdated"))
                    {
                        // This cast and the next three have no inner try. A null, string or other
                        // non-boolean value throws, the outer catch ends the whole parse, and only
                        // the earlier definitions are returned.
                        custDef.UserUpdated = (bool)properties["userUpdated"];
                    }

                    if (properties.ContainsKey("disabled"))
                    {
                        custDef.Disabled = (bool)properties["disabled"];
                    }

                    if (properties.ContainsKey("showSpinner"))
                    {
                        custDef.ShowSpinner = (bool)properties["showSpinner"];
                    }

                    if (properties.ContainsKey("setActive"))
                    {
                        custDef.SetActive = (bool)properties["setActive"];
                    }

                    if (properties.ContainsKey("onClick"))
                    {
                        custDef.OnClick = properties["onClick"] as Func<JsValue, JsValue[], JsValue>;
                    }

                    if (properties.ContainsKey("onClickResponse"))
                    {
                        custDef.OnClickResponse = properties["onClickResponse"] as Func<JsValue, JsValue[], JsValue>;
                    }

                    if (properties.ContainsKey("onSearch"))
                    {
                        custDef.OnSearch = properties["onSearch"] as Func<JsValue, JsValue[], JsValue>;
                    }

                    if (properties.ContainsKey("selectedItem"))
                    {
                        // selectedItem is kept only when it unwraps to a CustomFieldValueTag CLR
                        // object; a plain script object gives null.
                        custDef.selectedItem = properties["selectedItem"] as CustomFieldValueTag;
                    }

                    if (properties.ContainsKey("overrideName"))
                    {
                        try
                        {
                            custDef.OverrideName = (bool)properties["overrideName"];
                        }
                        catch
                        {

                        }
                    }

                    if (properties.ContainsKey("equalsOcrValue"))
                    {
                        try
                        {
                            // equalsOcrValue is truncated to int in the same way as sortOrder; bad
                            // values are ignored.
                            custDef.EqualsOcrValue = (int)(double)properties["equalsOcrValue"];
                        }
                        catch
                        {

                        }
                    }

                    try
                    {
                        ret.Add(custDef);
                    }
                    catch
                    {

                    }
                }

            }
            catch (Exception ex)
            {
                Utilities.WriteLine("ParseCustomFieldDefinitions exception: {0}: ", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Builds ValidateResponse objects from the script's validate result. Elements that are not
        /// ExpandoObjects are skipped silently, so the output can be shorter than the input. An
        /// unparseable checkType or error falls back to UNKNOWN instead of dropping the entry, and
        /// a null array ends in the catch and gives an empty list.
        /// </summary>
        public static IList<ValidateResponse> ParseValidateResponse(object[] definitions)
        {
            IList<ValidateResponse> ret = new List<ValidateResponse>();
            try
            {

                for (int i = 0; i < definitions.Length; ++i)
                {
                    ValidateResponse response = new ValidateResponse();

                    ExpandoObject eo = definitions[i] as ExpandoObject;
                    if (eo != null)
                    {

                        IDictionary<string, object> properties = eo;

                        string error = ValidateResponse.ErrorCode.UNKNOWN.ToString();

                        if (properties.ContainsKey("id"))
                        {
                            response.Id = properties["id"] as string;
                        }

                        if (properties.ContainsKey("propertyName"))
                        {
                            response.PropertyName = properties["propertyName"] as string;
                        }

                        if (properties.ContainsKey("expenseDescription"))
                        {
                            response.ExpenseDescription = properties["expenseDescription"] as string;
                        }

                        if (properties.ContainsKey("errorText"))
                        {
                            response.ErrorText = properties["errorText"] as string;
                        }

                        if (properties.ContainsKey("checkType"))
                        {
                            string type = properties["checkType"] as string;

                            try
                            {
                                response.Type = ParseEnum<ValidateResponse.CheckType>(type);
                            }
                            catch (Exception ex)
                            {
                                // Both enum fields fall back to UNKNOWN on a failed parse, so a
                                // misspelled name in the script still produces an entry.
                                response.Type = ValidateResponse.CheckType.UNKNOWN;
                                Utilities.WriteLine("Failed to parse ValidateResponse.CheckType data type: " + ex.Message);
                            }
                        }

                        if (properties.ContainsKey("key"))
                        {
                            response.Key = properties["key"] as string;
                        }

                        if (properties.ContainsKey("error"))
                        {
                            error = properties["error"] as string;

                            // A null or unknown error name throws inside ParseEnum and is recorded
                            // as UNKNOWN.
                            try
                            {
                                response.Error = ParseEnum<ValidateResponse.ErrorCode>(error);
                            }
                            catch (Exception ex)
                            {
                                response.Error = ValidateResponse.ErrorCode.UNKNOWN;
                                Utilities.WriteLine("Failed to parse ValidateResponse.ErrorCode data type: " + ex.Message);
                            }
                        }

                        // Only ExpandoObject elements reach this point, so the index of an entry
                        // in ret can differ from its index in the input.
                        ret.Add(response);
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("ParseValidateResponse exception: {0}: ", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Parses case-insensitively with Enum.Parse. It throws on null, empty or unknown names,
        /// and it accepts a numeric string such as "5", casting it even when no member has that
        /// value.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// Prefixes string messages with "Jint: ", so "hello" is logged as "Jint: hello".
        /// </summary>
        public static void log(string message)
        {
            Utilities.WriteLine("Jint: {0}", message);
        }

        /// <summary>
        /// Logs a header line and then one line per property through PrintExpandoObject.
        /// </summary>
        public static void log(ExpandoObject o)
        {
            Utilities.WriteLine("ExpandoObject:");
            PrintExpandoObject(o);
        }

        /// <summary>
        /// Falls back to ToString; there is no null check, so a null argument throws here.
        /// </summary>
        public static void log(object o)
        {
            Utilities.WriteLine("Jint: Object: {0}", o.ToString());
        }

        /// <summary>
        /// Prints each key with its value's ToString, passing null for null values instead of
        /// throwing.
        /// </summary>
        private static void PrintExpandoObject(ExpandoObject eo)
        {
            IDictionary<string, object> properties = eo;
            if (properties != null)
            {
                foreach (var o in properties.Keys)
                {
                    Utilities.WriteLine("Key: {0} - {1}", o, properties[o]?.ToString());
                }
            }
        }

        /// <summary>
        /// Calls the field's script onClick handler with an empty string as this and no arguments,
        /// and discards its result. A null definition or handler does nothing, and exceptions from
        /// the handler reach the caller.
        /// </summary>
        public static void OnClick(CustomFieldDefinition definition)
        {
            if (definition != null)
            {
                if (definition.OnClick != null)
                {
                    definition.OnClick(new JsValue(""), new JsValue[] { });
                }
            }
        }

        /// <summary>
        /// Works like OnClick, but converts the response with JsValue.FromObject for the given
        /// engine and passes it as the handler's only argument.
        /// </summary>
        public static void OnClickResponse(Engine engine, CustomFieldDefinition definition, object response)
        {
            if (definition != null)
            {
                if (definition.OnClickResponse != null)
                {
                    definition.OnClickResponse(new JsValue(""), new JsValue[1] { JsValue.FromObject(engine, response) });
                }
            }
        }

        /// <summary>
        /// Calls the field's onSearch handler with the definition and the query. The handler's
        /// return value must unwrap to a JintHttpClient: when Ok() holds, its search data is
        /// returned, otherwise an empty list. A null definition or handler also gives an empty
        /// list. Nothing here is caught, so a return of any other type leaves client null and the
        /// Ok call throws to the caller.
        /// </summary>
        public static List<SearchItem> OnSearch(Engine engine, CustomFieldDefinition definition, string query)
        {
            if (definition != null)
            {
                if (definition.OnSearch != null)
                {
                    // Passes the definition first and the query second, both converted with
                    // JsValue.FromObject for this engine.
                    var result = definition.OnSearch(new JsValue(""), new JsValue[2] { JsValue.FromObject(engine, definition), JsValue.FromObject(engine, query) });

                    var client = result.ToObject() as JintHttpClient;

                    if (client.Ok())
                    {
                        return client.GetSearchData();
                    }
                    else
                    {
                        return new List<SearchItem>();
                    }

                }
                else
                {
                    return new List<SearchItem>();
                }
            }
            else
            {
                return new List<SearchItem>();
            }
        }

        /// <summary>
        /// Sends the car type's enum member name to carTypeUpdated; true means that the invoke did
        /// not throw.
        /// </summary>
        public static bool CarTypeUpdated(Engine engine, MileageCarTypeEnum carType)
        {
            var result = false;
            Utilities.WriteLine("CarTypeUpdated called");

            try
            {
                object[] args = new object[1] { carType.ToString() };
                engine.Invoke("carTypeUpdated", args);
                result = true;
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("CarTypeUpdated exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Follows the same one-element-array flow as GetCustomField, but calls
        /// TorrolixScripts.getCustomFieldByTranslationKey directly.
        /// </summary>
        public static CustomFieldDefinition GetCustomFieldByTranslationKey(Engine engine, string key)
        {
            CustomFieldDefinition definition = null;

            try
            {
                var script = engine.Execute(String.Format("TorrolixScripts.getCustomFieldByTranslationKey('{0}');", EscapeScriptString(key)));
                var result = script.GetCompletionValue();
                var test = result.ToObject();
                object[] definitions = new object[1] { test };
                IList<CustomFieldDefinition> defs = new List<CustomFieldDefinition>();
                defs = ParseCustomFieldDefinitions(definitions);
                if (defs.Count == 1)
                {
                    definition = defs[0];
                }

            }
            catch (Exception ex)
            {
                Utilities.WriteLine("GetCustomFieldByTranslationKey exception: " + ex.Message);
            }

            return definition;
        }

        /// <summary>
        /// Returns the script's translation for a key and locale, or null when the engine is null,
        /// the call throws or the result is not a string. The container object goes through
        /// Helpers.SerializeAll and Helpers.deserializeAll&lt;object&gt; and is then bound as the
        /// global containerObject, which the executed text names. That global stays set on the
        /// engine until the next Translate call replaces it.
        /// </summary>
        public static string Translate(Engine engine, string translationKey, string locale, object containerObject)
        {
            string result = null;

            try
            {
                if (engine != null)
                {
                    containerObject = Helpers.deserializeAll<object>(Helpers.SerializeAll(containerObject));
                    engine.SetValue("containerObject", containerObject);
                    // Key and locale are escaped for single-quoted literals; with a null key the
                    // escape returns null and String.Format writes an empty literal ''.
                    var script = engine.Execute(String.Format("TorrolixScripts.translate( '{0}', '{1}', containerObject );", EscapeScriptString(translationKey), EscapeScriptString(locale)));
                    result = script.GetCompletionValue().ToObject() as string;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("Translate exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Escapes text for a single-quoted JavaScript literal. Backslashes are doubled first so
        /// that the backslashes added by the later replacements are not doubled again: a'b\c
        /// becomes a\'b\\c, and a line break becomes the two characters \n. Null input returns
        /// null.
        /// </summary>
        private static string EscapeScriptString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
