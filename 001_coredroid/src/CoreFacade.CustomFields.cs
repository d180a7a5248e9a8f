/*
 * Exposes the custom-field scripting features to the rest of the app by forwarding calls to
 * JintHelper against a shared Jint engine (_jintEngine, or _jintEngineExtra for
 * organisation-specific definition lookups). Most engine calls are serialized by _jintEngineLocker
 * and only log, rather than throw, when the engine is missing. ValidateReport runs in two stages:
 * one Validate over the current state, then for each included record it pushes an engine, selects
 * the container type, loads the record and validates again before popping. While a record is being
 * validated, _currentValidateRecord makes JsonIfyContainer serialize that record instead of asking
 * the registered IJintScriptCallback. The remaining methods convert between raw strings and typed
 * CustomFieldValue entries on containers, and relay script events such as property changes,
 * confirmations and loaded receipts to the callback.
 */
using System;
using Android.Content;
using Android.Net;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.SAL;
using Jint;
using Jint.Native.Json;
using Jint.Runtime;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.resources;
using Jint.Runtime.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace com.torrolix.mobile.core
{
    public partial class CoreFacade
    {
        #region Jint stuff

        #region Validate

        /// <summary>
        /// Produces the full list of validation messages for the report in the open transaction.
        /// The general Validate results come first without an Id, followed by each included
        /// record's script results tagged with that record's Id. Failures inside the worker come
        /// back as a single INTERNAL response rather than being thrown, so callers only need to
        /// inspect the returned list.
        /// </summary>
        public async Task<IList<ValidateResponse>> ValidateReport()
        {
            // Validation reads the transaction's report and included expenses, so without an
            // active transaction an INTERNAL error is returned at once and no worker thread is
            // started.
            if (!Instance.ExpenseReportTransaction.InTransaction)
            {
                return new List<ValidateResponse>
                {
                    new ValidateResponse
                    {
                        Error = ValidateResponse.ErrorCode.INTERNAL,
                        ErrorText = "Unable to validate report when not in a transaction"
                    }
                };
            }

            // The validation runs on a newly started thread and hands its outcome back through
            // this completion source, which the caller awaits at the end of the method.
            TaskCompletionSource<IList<ValidateResponse>> tcs = new TaskCompletionSource<IList<ValidateResponse>>();
            new Thread(async () =>
            {
                try
                {
                IList<ValidateResponse> ret = new List<ValidateResponse>();

                // First pass: validates whatever state the current engine already holds, before
                // any per-record engine is pushed; these responses are added without setting an
                // Id.
                var fakeAnswer = await Instance.Validate();
                foreach (var response in fakeAnswer)
                {
                    ret.Add(response);
                }

                // Load the report
                Organization org = null;
                bool useCategories = false;
                // Categories are only enforced when the report names an organisation that
                // GetOrganization returns and that has UsesExpenseCategories set; an empty
                // OrganizationId or a null lookup leaves useCategories false.
                if (!string.IsNullOrEmpty(_expenseReportTransaction.Report.OrganizationId))
                {
                    org = GetOrganization(_expenseReportTransaction.Report.OrganizationId);
                }

                if (org != null)
                {
                    useCategories = org.UsesExpenseCategories;
                }

                // Validate all records included in the report
                foreach (ExpenseRecord record in Instance.ExpenseReportTransaction.IncludedExpenses.List)
                {
                    // Records without a Verification produce no responses and are not
                    // script-validated at all.
                    if (record.Verification != null)
                    {
                        ExpenseCategory category = record.GetExpenseCategory();

                        // A missing category is only an error when the organisation uses
                        // categories; the record then gets a single CATEGORY_MISSING message
                        // without an Id and skips script validation. The continue happens before
                        // PushJintEngine, so there is no engine to pop for it.
                        if (category == null && useCategories)
                        {
                            string categoryName = StringResourceAccessor.GetString("CATEGORY_MISSING");
                            ret.Add(new ValidateResponse()
                            {
                                ErrorText = categoryName + ": " + record.Verification.Description
                            });
                            continue;
                        }

                        // Create the transaction storage
                        Instance.PushJintEngine();

                        // Everything from here runs against the pushed engine; the finally block
                        // must pop it and clear _currentValidateRecord, otherwise a failing record
                        // would leave the pushed engine in place and make JsonIfyContainer keep
                        // serializing this record.
                        try
                        {
                            // Set expense transaction properties to the ones corresponding to the expense being validated
                            if (record.TravelExpenseVerification != null)
                            {
                                // The first non-null specification wins, checked in the order
                                // allowance, mileage, congestion, food benefits, fuel benefits; a
                                // record with none of them is treated as a receipt verification.
                                // For example, a record carrying both a car and a fuel
                                // specification is validated as MILEAGE.
                                Instance.SetContainer(CustomFieldContainerType.ALLOWANCE);
                            }
                            else if (record.CarSpecificationVerification != null)
                            {
                                Instance.SetContainer(CustomFieldContainerType.MILEAGE);
                            }
                            else if (record.CongestionSpecificationVerification != null)
                            {
                                Instance.SetContainer(CustomFieldContainerType.CONGESTION);
                            }
                            else if (record.FoodBenefitsSpecificationVerification != null)
                            {
                                Instance.SetContainer(CustomFieldContainerType.FOOD_BENEFITS);
                            }
                            else if (record.FuelBenefitsSpecificationVerification != null)
                            {
                                Instance.SetContainer(CustomFieldContainerType.FUEL_BENEFITS);
                            }
                            else
                            {
                                Instance.SetContainer(CustomFieldContainerType.RECEIPT_VERIFICATION);
                            }

                            // Set before loading and validating so that any JsonIfyContainer call
                            // made during this record's Validate serializes this record in
                            // isolation.
                            _currentValidateRecord = record;
                            // When the organisation does not use categories the category can be
                            // null, and a null name and id are then passed on.
                            Instance.SetOrginsationAndCategoryName(record.OrganizationId, category?.ClassName(),
                                category?.Id);
                            Instance.LoadFromContainer(record); // Load the specific record's verification
                            Instance.GetCustomFieldDefinitions(); // Get the new definition list

                            // Re-validate
                            var asyncAnswer = await Instance.Validate();
                            foreach (var response in asyncAnswer)
                            {
                                // Each per-record response is stamped with the record's Id so it
                                // can be matched to the expense it came from; this overwrites any
                                // Id already on the response.
                                response.Id = record.Id;
                                ret.Add(response);
                            }
                        }
                        finally
                        {
                            _currentValidateRecord = null;
                            Instance.PopJintEngine();
                        }
                    }
                }

                // The result holds the first-pass responses, then the category errors and
                // per-record responses in the order the records were listed.
                tcs.SetResult(ret);
                }
                catch (Exception e)
                {
                    // Any exception above, including one from a per-record Validate, discards the
                    // responses gathered so far and completes the task with one INTERNAL response
                    // carrying the exception message.
                    tcs.TrySetResult(new List<ValidateResponse> { new ValidateResponse { Error = ValidateResponse.ErrorCode.INTERNAL, ErrorText = e.Message } });
                }
            }).Start();
            // The worker only ever sets a result on the completion source, never an exception, so
            // this await does not throw on validation failures.
            return await tcs.Task;
        }

        #endregion

        /// <summary>
        /// Looks up a definition on the secondary engine, first switching it to orgId when its
        /// current organisation differs. The switch also clears the category name and id, and it
        /// stays in effect for later calls. Returns null when the engine is missing or an exception
        /// is thrown, which is only logged.
        /// </summary>
        public CustomFieldDefinition GetCustomField(string id, string orgId)
        {
            CustomFieldDefinition ret = null;
            lock (_jintEngineLocker)
            {
                try
                {
                    if (_jintEngineExtra != null)
                    {
                        if (JintHelper.GetCurrentOrganizationId(_jintEngineExtra) != orgId)
                        {
                            JintHelper.SetOrganisationAndCategoryName(_jintEngineExtra, orgId, null, null);
                        }

                        ret = JintHelper.GetCustomField(_jintEngineExtra, id);
                    }
                    else
                    {
                        Utilities.WriteLine("GetCustomField failed: Jint enginge is not initialized");
                    }
                }
                catch (Exception e)
                {
                    Utilities.WriteLine("GetCustomField exception: " + e.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same lookup against the primary engine without touching its organisation, so the result
        /// depends on whatever organisation and category that engine was last set to.
        /// </summary>
        public CustomFieldDefinition GetCustomField(string id)
        {
            CustomFieldDefinition ret = null;
            lock (_jintEngineLocker)
            {
                try
                {
                    if (_jintEngine != null)
                    {
                        ret = JintHelper.GetCustomField(_jintEngine, id);
                    }
                    else
                    {
                        Utilities.WriteLine("GetCustomField failed: Jint enginge is not initialized");
                    }
                }
                catch (Exception e)
                {
                    Utilities.WriteLine("GetCustomField exception: " + e.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds a definition by key rather than by id on the primary engine; returns null on a
        /// missing engine or any exception, which is logged.
        /// </summary>
        public CustomFieldDefinition GetCustomFieldByKey(string key)
        {
            CustomFieldDefinition ret = null;
            lock (_jintEngineLocker)
            {
                try
                {
                    if (_jintEngine != null)
                    {
                        ret = JintHelper.GetCustomFieldByKey(_jintEngine, key);
                    }
                    else
                    {
                        Utilities.WriteLine("GetCustomFieldByKey failed: Jint enginge is not initialized");
                    }
                }
                catch (Exception e)
                {
                    Utilities.WriteLine("GetCustomFieldByKey exception: " + e.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the stored list and orders its values by SortOrder. For the currency list each
        /// entry's Value is rewritten as the id followed by a display name in parentheses: with Id
        /// "EUR" the name comes from the CURRENCY_EUR string resource, or from the existing Value
        /// when that resource is empty. The items are modified in place inside Select, not copied.
        /// A null list or null Values is returned unchanged.
        /// </summary>
        public CustomFieldScriptListResource GetCustomFieldScriptList(string id)
        {
            var ret = DataManager.GetCustomFieldScriptListResource(id);

            if (ret != null && ret.Values != null)
            {
                if (ret.ListKey == "CURRENCY_LIST")
                {
                    ret.Values = ret.Values
                        .OrderBy(i => i.SortOrder)
                        .Select(i =>
                        {
                            // Append the localized currency name in parens, falling back to the value
                            i.Value = $"{i.Id} ({(!string.IsNullOrEmpty(StringResourceAccessor.GetString("CURRENCY_"+i.Id)) ? StringResourceAccessor.GetString("CURRENCY_"+i.Id) : i.Value)})";
                            return i;
                        })
                        .ToList();
                }
                else
                {
                    ret.Values = ret.Values.OrderBy(i => i.SortOrder).ToList();
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Returns the stored history as is; the result can be null, which GetHistory treats as an
        /// empty array.
        /// </summary>
        public CustomFieldScriptHistory GetCustomFieldScriptHistory()
        {
            var ret = DataManager.GetCustomFieldScriptHistory();

            return ret;
        }

        /// <summary>
        /// Returns the stored presets as is; a null result is treated as an empty array by
        /// GetPresets.
        /// </summary>
        public CustomFieldScriptPresets GetCustomFieldScriptPresets()
        {
            var ret = DataManager.GetCustomFieldScriptPresets();

            return ret;
        }

        /// <summary>
        /// Converts the raw string to the definition's data type with GetTypedValue and writes it
        /// into the primary engine under the definition's Id. A null typed value arises for DOUBLE
        /// with an empty string, and for STRING or unlisted types when value itself is null. Only
        /// the DOUBLE case is written; the other is logged and dropped.
        /// </summary>
        public void SetValue(CustomFieldDefinition definition, string value)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    var typedValue = GetTypedValue(definition, value);

                    // If the typedValue is null, but the type is double, it's most likely an empty string being passed. In that case we still want to
                    // set the null so that it doesn't get stuck with a default value
                    if (typedValue != null || (typedValue == null && definition.DataType == CustomFieldDataType.DOUBLE))
                    {
                        JintHelper.SetValue(_jintEngine, definition.Id, typedValue);
                    }
                    else
                    {
                        Utilities.WriteLine(
                            "SetValue failed, unable to get typed value for definition {0} - {1}", definition.Name, value);
                    }
                }
                else
                {
                    Utilities.WriteLine("SetContainer failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Writes a list selection as the tag object itself, without the string conversion that
        /// SetValue applies.
        /// </summary>
        public void SetListValue(CustomFieldDefinition definition, CustomFieldValueTag tag)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.SetListValue(_jintEngine, definition.Id, tag);
                }
                else
                {
                    Utilities.WriteLine("SetContainer failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Maps the raw string onto the CLR type the engine expects. A parse failure falls back to
        /// a type default instead of throwing: false for BOOLEAN, the current local time for DATE,
        /// and 0 for DOUBLE and INTEGER. STRING and any other data type return the input unchanged,
        /// including null.
        /// </summary>
        private object GetTypedValue(CustomFieldDefinition definition, string value)
        {
            object typedValue = null;

            switch (definition.DataType)
            {
                case CustomFieldDataType.BOOLEAN:
                {
                    try
                    {
                        // bool.Parse accepts only "true" or "false" in any letter case, with
                        // surrounding white space; anything else, including null, lands in the
                        // catch.
                        typedValue = bool.Parse(value);
                    }
                    catch
                    {
                        return false;
                    }

                    break;
                }
                case CustomFieldDataType.DATE:
                {
                    try
                    {
                        // Parses with the UI culture's date format; AssumeUniversal treats a
                        // string without an offset as UTC, and DateTime.Parse then returns it
                        // converted to local time.
                        typedValue = DateTime.Parse(value, CultureInfo.CurrentUICulture,
                            DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        // An unparseable date becomes the current moment rather than being left
                        // unset.
                        return DateTime.Now;
                    }

                    break;
                }
                case CustomFieldDataType.DOUBLE:
                {
                    try
                    {
                        // An empty string yields null so that SetValue clears the engine value; a
                        // null string throws on Length and returns 0 from the catch instead.
                        if (value.Length == 0)
                        {
                            typedValue = null;
                        }
                        else
                        {
                            // Treats both '.' and ',' as the decimal mark by turning the one the
                            // current culture does not use into the one it does. With a ','
                            // culture, "12.5" becomes "12,5" and parses to 12.5; with a '.'
                            // culture, "12,5" becomes "12.5". Because the swapped character is
                            // also a group separator, input such as "1,234.5" under a '.' culture
                            // becomes "1.234.5" and falls to the catch.
                            char otherSeparator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            value = value.Replace((otherSeparator == '.' ? ',' : '.'), otherSeparator);
                            typedValue = double.Parse(value);
                        }
                    }
                    catch
                    {
                        return 0;
                    }

                    break;
                }
                case CustomFieldDataType.INTEGER:
                {
                    try
                    {
                        // int.Parse rejects decimals and group separators, so input such as "12.0"
                        // or "1,000" returns 0.
                        typedValue = int.Parse(value);
                    }
                    catch
                    {
                        return 0;
                    }

                    break;
                }
                case CustomFieldDataType.STRING:
                default:
                    return value;
            }

            return typedValue;
        }

        /// <summary>
        /// Resolves an item id to its display text in the named list, going through
        /// GetCustomFieldScriptList, so currency items come back in the "ID (name)" form. Returns
        /// an empty string when the list or the item is not found.
        /// </summary>
        public string GetCustomFieldListValue(string itemId, string listId)
        {
            CustomFieldScriptListResource list = Instance.GetCustomFieldScriptList(listId);
            if (list != null)
            {
                CustomFieldScriptListResourceValue item = list.Values.FirstOrDefault(v => v.Id == itemId);
                if (item != null)
                {
                    return item.Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Formats the stored value of the given definition for display, matching entries by the
        /// name of definition.Type against the value's Key, not by FieldDefinitionId as the
        /// id-based overload does. Missing typed values fall back per type: "false" for BOOLEAN,
        /// DateTime.MinValue formatted for DATE, and an empty string for DOUBLE and INTEGER. Any
        /// other type returns StringValue. No match, a null list or any exception yields an empty
        /// string.
        /// </summary>
        public string GetCustomFieldValue(IJintCustomFieldValueContract container, CustomFieldDefinition definition)
        {
            try
            {
                if (container.CustomFieldValues != null)
                {
                    foreach (var value in container.CustomFieldValues)
                    {
                        if (definition.Type.ToString() == value.Key)
                        {
                            if (definition.DataType == CustomFieldDataType.BOOLEAN)
                            {
                                if (value.BooleanValue != null)
                                {
                                    return value.BooleanValue.Value ? "true" : "false";
                                }
                                return "false";
                            }

                            if (definition.DataType == CustomFieldDataType.DATE)
                            {
                                if (value.DateValue != null)
                                {
                                    return value.DateValue.Value.ToString(Utilities.GetFormatDate());
                                }

                                return DateTime.MinValue.ToString(Utilities.GetFormatDate());
                            }

                            if (definition.DataType == CustomFieldDataType.DOUBLE)
                            {
                                if (value.DoubleValue != null)
                                {
                                    // Formatted with the current culture, so the decimal mark
                                    // follows the device setting.
                                    return value.DoubleValue.ToString();
                                }

                                return "";
                            }

                            if (definition.DataType == CustomFieldDataType.INTEGER)
                            {
                                if (value.IntValue != null)
                                {
                                    return value.IntValue.ToString();
                                }

                                return "";
                            }

                            return value.StringValue;
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Forwards to JintHelper.ClearFieldValues under the engine lock; when the engine is
        /// missing the call is only logged.
        /// </summary>
        public void ClearFieldValues()
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.ClearFieldValues(_jintEngine);
                }
                else
                {
                    Utilities.WriteLine("ClearFieldValues failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Passes the chosen car type to the primary engine under the same lock and missing-engine
        /// handling.
        /// </summary>
        public void CarTypeUpdated(MileageCarTypeEnum carType)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.CarTypeUpdated(_jintEngine, carType);
                }
                else
                {
                    Utilities.WriteLine("CarTypeUpdated failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Returns null on a missing engine or any exception, which is logged.
        /// </summary>
        public CustomFieldDefinition GetCustomFieldByTranslationKey(string key)
        {
            CustomFieldDefinition ret = null;
            lock (_jintEngineLocker)
            {
                try
                {
                    if (_jintEngine != null)
                    {
                        ret = JintHelper.GetCustomFieldByTranslationKey(_jintEngine, key);
                    }
                    else
                    {
                        Utilities.WriteLine("GetCustomFieldByTranslationKey failed: Jint enginge is not initialized");
                    }
                }
                catch (Exception e)
                {
                    Utilities.WriteLine("GetCustomFieldByTranslationKey exception: " + e.Message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the engine's translation, or null when the engine is missing; exceptions from
        /// JintHelper are not caught here, unlike in the lookup methods.
        /// </summary>
        public string Translate(string translationKey, string locale, object containerObject)
        {
            string ret = null;
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    ret = JintHelper.Translate(_jintEngine, translationKey, locale, containerObject);
                    return ret;
                }

                Utilities.WriteLine("Translate failed: Jint enginge is not initialized");
            }

            return ret;
        }

        /// <summary>
        /// ignorePopulatedFields defaults to false here, while ShouldStartOCR and
        /// LoadFromOCRResponse default it to true.
        /// </summary>
        public void LoadExternalReceipt(string id, string receiptType, bool ignorePopulatedFields = false)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.LoadExternalReceipt(_jintEngine, id, receiptType, ignorePopulatedFields);
                }
                else
                {
                    Utilities.WriteLine("LoadExternalReceipt failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Applies three gates in order: preference, connectivity, then the script. With autoScan
        /// the user's UseOCR preference must be on; without it the preference is ignored. An active
        /// connected network is then required, and only after that does the engine decide. If the
        /// engine is missing at that point, the method logs and returns true. For example, autoScan
        /// true with UseOCR off returns false without checking the network.
        /// </summary>
        public bool ShouldStartOCR(bool ignorePopulatedFields = true, bool autoScan = true)
        {
            // Evaluates as (autoScan && UseOCR) || !autoScan.
            bool ret = autoScan && Instance.Person.Preferences.UseOCR || !autoScan;
            if (ret)
            {
                ConnectivityManager cm =
                    (ConnectivityManager) Utilities.GetAndroidContext().GetSystemService(Context.ConnectivityService);
                var activeNetwork = cm.ActiveNetworkInfo;
                ret = activeNetwork != null && activeNetwork.IsConnected;
            }

            if (ret)
            {
                lock (_jintEngineLocker)
                {
                    if (_jintEngine != null)
                    {
                        ret = JintHelper.ShouldStartOCR(_jintEngine, ignorePopulatedFields);
                        return ret;
                    }

                    Utilities.WriteLine("ShouldStartOCR failed: Jint engine is not initialized");
                }
            }

            return ret;
        }

        public void StopOCR()
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.StopOCR(_jintEngine);
                }
                else
                {
                    Utilities.WriteLine("StopOCR failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Hands the OCR response to the engine under the lock; ignorePopulatedFields is passed
        /// through unchanged.
        /// </summary>
        public void LoadFromOCRResponse(OCRResponse response, bool ignorePopulatedFields = true)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.LoadFromOCRResponse(_jintEngine, response, ignorePopulatedFields);
                }
                else
                {
                    Utilities.WriteLine("LoadFromOCRResponse failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Registers the single receiver for script events, replacing any earlier one. It is
        /// assigned without taking the engine lock, and null turns off all forwarding.
        /// </summary>
        public void SetJintCallback(IJintScriptCallback callback)
        {
            _jintCallback = callback;
        }

        /// <summary>
        /// With no callback registered every change is allowed (true); the callback is invoked
        /// without the engine lock, unlike in PropertyChanged and PropertyStatusChanged.
        /// </summary>
        public bool BeforePropertyChanged(object[] definitions)
        {
            if (_jintCallback != null)
            {
                return _jintCallback.BeforePropertyChanged(definitions);
            }

            return true;
        }

        /// <summary>
        /// The callback runs while _jintEngineLocker is held. Because C# locks are reentrant, it
        /// may call back into locked members on the same thread, but a call from another thread
        /// into those members waits until it returns.
        /// </summary>
        public void PropertyChanged(object[] definitions)
        {
            lock (_jintEngineLocker)
            {
                if (_jintCallback != null)
                {
                    _jintCallback.PropertyChanged(definitions);
                }
            }
        }

        /// <summary>
        /// Same locking and null-callback handling as PropertyChanged.
        /// </summary>
        public void PropertyStatusChanged(object[] definitions)
        {
            lock (_jintEngineLocker)
            {
                if (_jintCallback != null)
                {
                    _jintCallback.PropertyStatusChanged(definitions);
                }
            }
        }

        /// <summary>
        /// Decides which JSON the script sees as its container: the isolated record during
        /// per-record validation, otherwise whatever the registered callback produces, and null
        /// when neither applies. The two flags are only used on the callback path.
        /// </summary>
        public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true)
        {
            if (_currentValidateRecord != null)
            {
                // When validating specific records we return the isolated record so that it will use
                // the passed orgId and categoryName as reference
                return Helpers.SerializeAll(_currentValidateRecord);
            }
            if (_jintCallback != null)
            {
                return _jintCallback.JsonIfyContainer(includeImages, populateContainerObject);
            }

            return null;
        }

        /// <summary>
        /// Serializes a domain object for the script by type name: ORGANIZATION with the
        /// ServiceClassTypeJsonConverter, PERSON as the current person (id is ignored), and
        /// CARD_TRANSACTION. Any other type returns null, and the names are compared
        /// case-sensitively.
        /// </summary>
        public string GetDomainObject(string type, string id)
        {
            IList<JsonConverter> list = new List<JsonConverter>();
            list.Add(new ServiceClassTypeJsonConverter());
            if (type == "ORGANIZATION")
            {
                return Helpers.SerializeAll(Instance.GetOrganization(id), list);
            }

            if (type == "PERSON")
            {
                return Helpers.SerializeAll(Instance.Person);
            }

            if (type == "CARD_TRANSACTION")
            {
                return Helpers.SerializeAll(Instance.GetCardTransaction(id));
            }

            return null;
        }

        /// <summary>
        /// Records a user entry in the container's CustomFieldValues for definition id, keeping the
        /// string, the parsed typed value, the selected tag and customKey together. An existing
        /// entry is updated and its Delete flag recomputed. Nothing is written when the definition
        /// cannot be found on the primary engine, apart from creating an empty list if there was
        /// none.
        /// </summary>
        public void SetCustomFieldValue(IJintCustomFieldValueContract container, string id, string value,
            CustomFieldValueTag selectedItem, string customKey)
        {
            bool foundCustomField = false;

            CustomFieldDefinition customFieldDefinition = Instance.GetCustomField(id);

            if (container.CustomFieldValues != null && customFieldDefinition != null)
            {
                foreach (CustomFieldValue scriptValue in container.CustomFieldValues)
                {
                    if (scriptValue.FieldDefinitionId == id)
                    {
                        foundCustomField = true;

                        scriptValue.StringValue = value; // Used for everything but Searchable lists
                        // TryParse uses the current culture without the separator swap done in
                        // GetTypedValue, and a failed parse stores 0 or false instead of keeping
                        // the previous typed value.
                        if (customFieldDefinition.DataType == CustomFieldDataType.DOUBLE)
                        {
                            double.TryParse(scriptValue.StringValue, out double temp);
                            scriptValue.DoubleValue = temp;
                        }
                        else if (customFieldDefinition.DataType == CustomFieldDataType.INTEGER)
                        {
                            int.TryParse(scriptValue.StringValue, out int temp);
                            scriptValue.IntValue = temp;
                        }
                        else if (customFieldDefinition.DataType == CustomFieldDataType.BOOLEAN)
                        {
                            bool.TryParse(scriptValue.StringValue, out bool temp);
                            scriptValue.BooleanValue = temp;
                        }

                        // Tag and CustomKey are overwritten even when the new ones are null.
                        scriptValue.Tag = selectedItem;
                        scriptValue.CustomKey = customKey;

                        // For list controls, an entry that already has an Id is flagged for
                        // deletion when nothing is selected: a null tag, a tag without an Id, or
                        // an empty string. Entries without an Id stay in the list here even when
                        // empty.
                        if (customFieldDefinition.ControlType == CustomFieldControlType.LIST_SEARCHABLE ||
                            customFieldDefinition.ControlType == CustomFieldControlType.LIST)
                        {
                            if (!string.IsNullOrEmpty(scriptValue.Id) &&
                                (scriptValue.Tag == null || string.IsNullOrEmpty(scriptValue.Tag.Id) ||
                                 string.IsNullOrEmpty(scriptValue.StringValue)))
                            {
                                scriptValue.Delete = true;
                            }
                            else
                            {
                                scriptValue.Delete = false;
                            }
                        }
                        else
                        {
                            // For other controls, an entry with an Id and an empty string is
                            // flagged for deletion. One without an Id is removed instead, and
                            // foundCustomField is reset so the insert step below re-adds it as a
                            // fresh entry only if value is non-empty. For example, a new entry
                            // without an Id that is edited to "" disappears.
                            if (!string.IsNullOrEmpty(scriptValue.Id) && string.IsNullOrEmpty(scriptValue.StringValue))
                            {
                                scriptValue.Delete = true;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(scriptValue.Id))
                                {
                                    container.CustomFieldValues.Remove(scriptValue);
                                    foundCustomField = false;
                                }
                                else
                                {
                                    scriptValue.Delete = false;
                                }
                            }
                        }

                        // Leaving the loop right away also keeps the Remove above from disturbing
                        // the running foreach enumerator.
                        break;
                    }
                }
            }
            else if (container.CustomFieldValues == null)
            {
                container.CustomFieldValues = new List<CustomFieldValue>();
            }

            // Adds a new entry only for non-empty input, and list controls also need a selected
            // tag with an Id. For example, picking the blank item of a list (tag Id empty) leaves
            // the container without an entry for that field.
            if (!foundCustomField && customFieldDefinition != null)
            {
                bool insert = true;

                // Don't save the value if an empty value is selected
                if (customFieldDefinition.ControlType == CustomFieldControlType.LIST ||
                    customFieldDefinition.ControlType == CustomFieldControlType.LIST_SEARCHABLE)
                {
                    if (selectedItem == null || string.IsNullOrEmpty(selectedItem.Id) ||
                        string.IsNullOrEmpty(value))
                    {
                        insert = false;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        insert = false;
                    }
                }

                if (insert)
                {
                    // Typed values are parsed the same way as for updates, with a failed parse
                    // storing 0 or false; Id and Delete are not set here.
                    CustomFieldValue newScriptValue = new CustomFieldValue();

                    if (customFieldDefinition.DataType == CustomFieldDataType.DOUBLE)
                    {
                        double temp;
                        double.TryParse(value, out temp);
                        newScriptValue.DoubleValue = temp;
                    }
                    else if (customFieldDefinition.DataType == CustomFieldDataType.INTEGER)
                    {
                        int temp;
                        int.TryParse(value, out temp);
                        newScriptValue.IntValue = temp;
                    }
                    else if (customFieldDefinition.DataType == CustomFieldDataType.BOOLEAN)
                    {
                        bool temp;
                        bool.TryParse(value, out temp);
                        newScriptValue.BooleanValue = temp;
                    }

                    newScriptValue.FieldDefinitionId = id;
                    newScriptValue.StringValue = value;
                    newScriptValue.Tag = selectedItem;
                    newScriptValue.CustomKey = customKey;
                    container.CustomFieldValues.Add(newScriptValue);
                }
            }
        }

        /// <summary>
        /// Returns the raw StringValue of the first entry whose FieldDefinitionId equals id, or
        /// null when there is none; unlike the definition-based overload, no type formatting is
        /// applied.
        /// </summary>
        public string GetCustomFieldValue(IJintCustomFieldValueContract container, string id)
        {
            if (container.CustomFieldValues != null)
            {
                foreach (CustomFieldValue value in container.CustomFieldValues)
                {
                    if (value.FieldDefinitionId == id)
                    {
                        return value.StringValue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the entry object itself, so changes made by the caller go straight into the
        /// container's list.
        /// </summary>
        public CustomFieldValue GetCustomFieldObject(IJintCustomFieldValueContract container, string id)
        {
            if (container.CustomFieldValues != null)
            {
                foreach (CustomFieldValue value in container.CustomFieldValues)
                {
                    if (value.FieldDefinitionId == id)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        public CustomFieldValueTag CreateCustomFieldValueTag(string selectedId, string description, int sortOrder)
        {
            return new CustomFieldValueTag
            {
                Id = selectedId,
                Value = description,
                SortOrder = sortOrder
            };
        }

        /// <summary>
        /// Turns the stored presets JSON into a JavaScript value with the primary engine's parser,
        /// so the script receives native arrays and objects. With no stored presets it parses an
        /// empty array. This path does not take _jintEngineLocker.
        /// </summary>
        public object GetPresets()
        {
            JsonParser jsonParser = new JsonParser(_jintEngine);
            string json = "[]";
            var customfieldscriptpresets = Instance.GetCustomFieldScriptPresets();
            
            if (customfieldscriptpresets != null)
            {
                json = customfieldscriptpresets.PresetsData;
            }

            return jsonParser.Parse(json);
        }
        
        /// <summary>
        /// Same as GetPresets, but for the stored history data.
        /// </summary>
        public object GetHistory()
        {
            JsonParser jsonParser = new JsonParser(_jintEngine);
            string json = "[]";
            var customfieldscripthistory = Instance.GetCustomFieldScriptHistory();
            
            if (customfieldscripthistory != null)
            {
                json = customfieldscripthistory.HistoryData;
            }

            return jsonParser.Parse(json);
        }
        
        /// <summary>
        /// Relays the receipt to the callback; with no callback registered it is ignored.
        /// </summary>
        public void ExternalReceiptLoaded(object receipt)
        {
            if (_jintCallback != null)
            {
                _jintCallback.ExternalReceiptLoaded(receipt);
            }
        }

        /// <summary>
        /// Relays a confirmation request for definitionId; without a callback the request is
        /// dropped.
        /// </summary>
        public void Confirm(string definitionId, string dialogText)
        {
            if (_jintCallback != null)
            {
                _jintCallback.Confirm(definitionId, dialogText);
            }
        }

        /// <summary>
        /// Runs only when the primary engine exists, under the engine lock.
        /// </summary>
        public void OnClick(CustomFieldDefinition definition)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.OnClick(definition);
                }
                else
                {
                    Utilities.WriteLine("OnClick failed: Jint enginge is not initialized");
                }
            }
        }

        public void OnClickResponse(CustomFieldDefinition definition, object response)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    JintHelper.OnClickResponse(_jintEngine, definition, response);
                }
                else
                {
                    Utilities.WriteLine("OnClickResponse failed: Jint enginge is not initialized");
                }
            }
        }

        /// <summary>
        /// Returns the script's search hits ordered by SortOrder, or an empty list when the engine
        /// is missing, so that case never yields null.
        /// </summary>
        public List<SearchItem> OnSearch(CustomFieldDefinition definition, string query)
        {
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    return JintHelper.OnSearch(_jintEngine, definition, query).OrderBy(item => item.SortOrder).ToList();
                }
                else
                {
                    Utilities.WriteLine("OnClickResponse failed: Jint enginge is not initialized");
                    return new List<SearchItem>();
                }
            }
        }

        /// <summary>
        /// Copies the external receipt's link, store icon and attachments from the script's
        /// ExpandoObject onto the record's receipt verification. Absent keys leave the link and
        /// icon untouched, while an absent "content" key clears the attachment list. Returns false,
        /// changing nothing, when the record has no ReceiptVerification or receipt is null.
        /// </summary>
        public bool PrepareFromExternalReceipt(ExpenseRecord record, object receipt)
        {
            bool success = false;
            if (record.ReceiptVerification != null && receipt != null)
            {
                IDictionary<string, object> receiptMap = receipt as ExpandoObject;

                if (receiptMap.ContainsKey("externalReceiptLink"))
                {
                    record.ReceiptVerification.ExternalReceiptLink =
                        receiptMap["externalReceiptLink"] as string;
                }

                if (receiptMap.ContainsKey("storeIconUrl"))
                {
                    record.ReceiptVerification.StoreIconUrl =
                        receiptMap["storeIconUrl"] as string;
                }

                if (receiptMap.ContainsKey("content"))
                {
                    // The attachment list is replaced, not merged. Each content item must carry
                    // every key read below: isCustomerCreated is unboxed to bool, type is matched
                    // to Content.AttachmentType ignoring case, and the item's id is kept as
                    // OriginalId.
                    record.ReceiptVerification.Content = new List<Content>() ;
                    foreach (IDictionary<string, object> content in receiptMap["content"] as object[])
                    {
                        record.ReceiptVerification.Content
                            .Add(new Content
                            {
                                ContentType = content["contentType"] as string,
                                Description = content["description"] as string,
                                FileName = content["fileName"] as string,
                                IsCustomerCreated = (bool) content["isCustomerCreated"],
                                ThumbnailUrl = content["thumbnailUrl"] as string,
                                Type = (Content.AttachmentType) Enum.Parse(
                                    typeof(Content.AttachmentType),
                                    content["type"] as string, true),
                                Url = content["url"] as string,
                                OriginalId = content["id"] as string
                            });
                    }
                }
                else
                {
                    record.ReceiptVerification.Content = new List<Content>() ;
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Passes the record to JintHelper.PopulateContainerObject and returns its result, or false
        /// when the engine is missing. DataManager.Locker is taken before the engine lock, the same
        /// order as in PopulateContainer; keeping that order wherever both are held stops two
        /// threads from each waiting on the lock the other holds.
        /// </summary>
        public bool PopulateExpenseRecord(ExpenseRecord record)
        {
            lock (DataManager.Locker)
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    return JintHelper.PopulateContainerObject(_jintEngine, record);
                }
                else
                {
                    Utilities.WriteLine("PopulateExpenseRecord failed: Jint enginge is not initialized");
                }
            }

            return false;
        }

        /// <summary>
        /// Same as PopulateExpenseRecord for any container object, with the same lock order and
        /// false on a missing engine.
        /// </summary>
        public bool PopulateContainer(object container)
        {
            lock (DataManager.Locker)
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    return JintHelper.PopulateContainerObject(_jintEngine, container);
                }
                else
                {
                    Utilities.WriteLine("PopulateContainer failed: Jint enginge is not initialized");
                }
            }

            return false;
        }

        #endregion
    }
}
