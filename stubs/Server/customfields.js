// Stands in for the organization's custom-field script package that the app runs with Jint (see JintHelper): the fields of the expense forms and their rules.
// The server puts CUSTOM_FIELD_DEFINITIONS (the organizations' custom fields) in front of this file. ES5 only.
var TorrolixScripts = (function () {
	var MILEAGE = 'com.torrolix.economy.accounting.MileageExpenseCategory';
	var FORMS = ['RECEIPT', 'RECEIPT_VERIFICATION', 'EXPENSE_RECORD', 'MILEAGE'];
	// CustomFieldContainerType in its order: init gets the enum as a number.
	var CONTAINERS = ['EXPENSE_RECORD', 'RECEIPT', 'RECEIPT_VERIFICATION', 'MILEAGE', 'ALLOWANCE', 'CONGESTION', 'FOOD_BENEFITS', 'FUEL_BENEFITS', 'EXPENSE_REPORT'];
	// Fields mapped on properties of the container object (the expense's verification, or the receipt); expenseOnly: not on a receipt.
	var system = [
		{ id: 'EXPENSE_CATEGORY', key: 'EXPENSE_CATEGORY', name: 'Category', dataType: 'SYSTEM', controlType: 'EXPENSE_CATEGORY', kind: 'receipt' },
		{ id: 'DESCRIPTION', key: 'DESCRIPTION', name: 'Description', dataType: 'STRING', controlType: 'TEXT', props: ['Description'], kind: 'receipt', mandatory: true, ocr: true },
		{ id: 'PURCHASE_DATE', key: 'PURCHASE_DATE', name: 'Date', dataType: 'DATE', controlType: 'DATE', props: ['PurchaseDate', 'PurchaseDateTime'], kind: 'receipt', mandatory: true, ocr: true },
		{ id: 'DISTANCE', key: 'CUSTOM', name: 'Distance (km)', dataType: 'DOUBLE', controlType: 'DOUBLE', props: ['Distance'], kind: 'mileage', mandatory: true, translationKey: 'MILEAGE.verification.distance' },
		{ id: 'RATE', key: 'CUSTOM', name: 'Rate per km', dataType: 'DOUBLE', controlType: 'DOUBLE', props: ['AmountPerDistanceUnit'], kind: 'mileage', disabled: true, translationKey: 'MILEAGE.verification.amountPerDistanceUnit' },
		{ id: 'AMOUNT', key: 'AMOUNT', name: 'Amount', dataType: 'DOUBLE', controlType: 'DOUBLE', props: ['Amount'], mandatory: true, ocr: true, translationKey: 'RECEIPT.verification.amount' },
		{ id: 'TAX_AMOUNT', key: 'TAX_AMOUNT', name: 'VAT', dataType: 'DOUBLE', controlType: 'DOUBLE', props: ['TaxAmount'], kind: 'receipt', ocr: true },
		{ id: 'CURRENCY', key: 'CURRENCY', name: 'Currency', dataType: 'LIST', controlType: 'LIST', listKey: 'CURRENCY_LIST', props: ['Currency'], kind: 'receipt', ocr: true },
		{ id: 'COMMENT', key: 'COMMENT', name: 'Comment', dataType: 'STRING', controlType: 'TEXT', props: ['Comment'], kind: 'receipt' },
		{ id: 'STORE_NAME', key: 'STORE_NAME', name: 'Store', dataType: 'STRING', controlType: 'TEXT', props: ['StoreName'], kind: 'receipt', ocr: true },
		{ id: 'CARD_TRANSACTION', key: 'CARD_TRANSACTION', name: 'Card transaction', dataType: 'SYSTEM', controlType: 'CARD_TRANSACTION', kind: 'receipt', expenseOnly: true },
		{ id: 'PAYMENT_TYPE', key: 'PAYMENT_TYPE', name: 'Payment type', dataType: 'LIST', controlType: 'LIST', listKey: 'PAYMENT_TYPES', props: ['PaymentTypeId'], record: true, kind: 'receipt' },
		{ id: 'REPRESENTATION', key: 'REPRESENTATION', name: 'Guests', dataType: 'SYSTEM', controlType: 'REPRESENTATION', kind: 'receipt', representation: true },
		{ id: 'ATTACHMENTS', key: 'ATTACHMENTS', name: 'Attachments', dataType: 'SYSTEM', controlType: 'ATTACHMENTS', kind: 'receipt' }
	];
	var S = {
		currentContainer: 'EXPENSE_RECORD', currentOrganizationId: null, currentCategoryClassName: null, currentCategory: null,
		currentScript: 'torrolix-fields-1', currentCardTransaction: null, disableCallbacks: false
	};
	var app = null, http = null, homeCurrency = 'SEK', values = {}, touched = {}, ocrValues = {}, ocrRunning = false;
	// The values a new expense starts with (the home currency): OCR may replace them.
	var starting = {};

	function fields() {
		// Receipt fields for receipts and receipt categories; allowance and benefit categories have only the custom fields.
		var kind = S.currentContainer === 'MILEAGE' || S.currentCategoryClassName === MILEAGE ? 'mileage'
			: !S.currentCategoryClassName || /(Other|Representation)ExpenseCategory$/.test(S.currentCategoryClassName) ? 'receipt' : null;
		var list = [], i, d;
		if (FORMS.indexOf(S.currentContainer) < 0) return list;
		for (i = 0; i < system.length; i++)
			if (kind && (!system[i].kind || system[i].kind === kind) && !(system[i].expenseOnly && S.currentContainer === 'RECEIPT') && (!system[i].representation || S.currentCategory && S.currentCategory.ShowRepresentation)) { system[i].order = i + 1; list.push(system[i]); }
		if (S.currentContainer === 'RECEIPT') return list;
		for (i = 0; i < CUSTOM_FIELD_DEFINITIONS.length; i++) {
			d = CUSTOM_FIELD_DEFINITIONS[i];
			if (!S.currentOrganizationId || d.organizationId === S.currentOrganizationId)
				list.push({ id: d.id, key: 'CUSTOM', name: d.name, dataType: d.dataType, controlType: d.dataType === 'LIST' ? 'LIST' : d.dataType === 'STRING' ? 'TEXT' : d.dataType,
					listKey: d.listKey, customKey: d.customKey, mandatory: d.mandatory, translationKey: d.translationKey, custom: true, order: 20 + i });
		}
		return list;
	}
	function find(match) { var list = fields(); for (var i = 0; i < list.length; i++) if (match(list[i])) return list[i]; return null; }
	function empty(v) { return v === undefined || v === null || v === ''; }
	function num(v) { return typeof v === 'number' && !isNaN(v) ? v : null; }
	function round(v) { return Math.round(v * 100) / 100; }
	function same(a, b) {
		if (empty(a) || empty(b)) return false;
		if (a instanceof Date && b instanceof Date) return a.getTime() === b.getTime();
		if (a.Id !== undefined && b.Id !== undefined) return a.Id === b.Id;
		return a === b;
	}
	function each(list, fn) {
		if (!list) return;
		var clr = typeof list.Count === 'number', n = clr ? list.Count : list.length;
		for (var i = 0; i < n; i++) fn(clr ? list.get_Item(i) : list[i]);
	}
	function text(f, v) {
		if (empty(v)) return '';
		if (f.dataType === 'LIST') return v.Value;
		return v instanceof Date ? v.toISOString() : String(v);
	}
	function tag(code, listKey) { return empty(code) ? null : app.CreateCustomFieldValueTag(code, listKey && app.GetCustomFieldListValue(code, listKey) || code, 0); }

	// The field as JintHelper.ParseCustomFieldDefinitions reads it.
	function def(f) {
		var d = {
			id: f.id, key: f.key, container: S.currentContainer, name: f.name, dataType: f.dataType, controlType: f.controlType,
			mandatory: !!f.mandatory, visible: true, hidden: false, sortOrder: f.order, categoryClassType: S.currentCategoryClassName || '',
			listKey: f.listKey || '', customKey: f.customKey || '', containerObjectProperty: f.props ? f.props[0] : '', translationKey: f.translationKey || '',
			hintError: '', userUpdated: !!touched[f.id], disabled: !!f.disabled, showSpinner: ocrRunning && !!f.ocr, setActive: false, overrideName: false,
			equalsOcrValue: same(ocrValues[f.id], values[f.id]) ? 1 : 0
		};
		var v = values[f.id];
		if (!empty(v)) {
			if (f.dataType === 'LIST') d.selectedItem = v;
			else d.selectedValue = v;
		}
		return d;
	}
	function notify(ids) {
		if (!ids.length || S.disableCallbacks || !app) return;
		var out = [];
		each(fields(), function (f) { if (ids.indexOf(f.id) >= 0) out.push(def(f)); });
		if (out.length) app.PropertyChanged(out);
	}
	function status() {
		if (S.disableCallbacks || !app) return;
		var out = [];
		each(fields(), function (f) { if (f.ocr) out.push(def(f)); });
		if (out.length) app.PropertyStatusChanged(out);
	}
	// Rules: the amount gives the VAT from the category's tax rate (unless the VAT was typed); distance times rate gives a mileage amount.
	function rules(id) {
		var changed = [];
		var percent = S.currentCategory ? num(S.currentCategory.DefaultTaxPercent) : null;
		if (id === 'AMOUNT' && percent !== null && num(values.AMOUNT) !== null && !touched.TAX_AMOUNT && find(function (f) { return f.id === 'TAX_AMOUNT'; })) {
			values.TAX_AMOUNT = round(values.AMOUNT * percent / (100 + percent));
			changed.push('TAX_AMOUNT');
		}
		// The distance also comes from the app (a route's length): it is shown back in its field.
		if (id === 'DISTANCE') changed.push('DISTANCE');
		if ((id === 'DISTANCE' || id === 'RATE') && num(values.DISTANCE) !== null && num(values.RATE) !== null) {
			values.AMOUNT = round(values.DISTANCE * values.RATE);
			changed.push('AMOUNT');
		}
		notify(changed);
	}
	function target(obj) {
		var v = null;
		try { v = obj.Verification; } catch (e) { }
		return v ? v : obj;
	}
	function get(t, props) {
		for (var i = 0; i < props.length; i++) {
			try { if (t[props[i]] !== undefined) return t[props[i]]; } catch (e) { }
		}
		return undefined;
	}
	function put(t, props, v) {
		for (var i = 0; i < props.length; i++) {
			try { if (t[props[i]] !== undefined) { t[props[i]] = v; return; } } catch (e) { console.log('put ' + props[i] + ': ' + e); }
		}
	}
	function fromValue(f, cv) {
		switch (f.dataType) {
			case 'LIST': return cv.Tag;
			case 'DOUBLE': return cv.DoubleValue;
			case 'INTEGER': return cv.IntValue;
			case 'DATE': return cv.DateValue;
			case 'BOOLEAN': return cv.BooleanValue;
			default: return cv.StringValue;
		}
	}
	function ocrSet(id, v, ignorePopulatedFields, changed) {
		if (empty(v) || (!ignorePopulatedFields && !empty(values[id]) && values[id] !== starting[id])) return;
		values[id] = v;
		ocrValues[id] = v;
		changed.push(id);
	}

	S.init = function (container, currency, httpClient, appCallback, twoLetterISOLanguageName) {
		S.currentContainer = typeof container === 'number' ? CONTAINERS[container] : String(container);
		homeCurrency = currency || homeCurrency;
		http = httpClient;
		app = appCallback;
		values = {};
		touched = {};
		ocrValues = {};
	};
	S.setOrganizationAndCategory = function (organizationId, categoryClassName, category) {
		S.currentOrganizationId = organizationId;
		S.currentCategoryClassName = categoryClassName;
		S.currentCategory = category;
	};
	S.getCustomFields = function () { var out = []; each(fields(), function (f) { out.push(def(f)); }); return out; };
	S.getCustomField = function (id) { var f = find(function (x) { return x.id === id; }); return f ? def(f) : null; };
	S.getCustomFieldByKey = function (key) { var f = find(function (x) { return x.id === key || x.customKey === key || (x.key === key && key !== 'CUSTOM'); }); return f ? def(f) : null; };
	S.getCustomFieldByTranslationKey = function (key) { var f = find(function (x) { return x.translationKey === key; }); return f ? def(f) : null; };
	S.setValue = function (id, value) { values[id] = value; touched[id] = true; rules(id); };
	S.setListValue = function (id, value) { values[id] = value && !empty(value.Id) ? value : null; touched[id] = true; rules(id); };
	S.clearFieldValues = function () { values = {}; touched = {}; ocrValues = {}; starting = { CURRENCY: tag(homeCurrency, 'CURRENCY_LIST') }; values.CURRENCY = starting.CURRENCY; };
	S.setCurrentValues = function (customFieldValues) {
		each(customFieldValues, function (cv) { var f = find(function (x) { return x.id === cv.FieldDefinitionId; }); if (f) values[f.id] = fromValue(f, cv); });
	};
	S.getCurrentValues = function () {
		var out = [];
		each(fields(), function (f) {
			var v = values[f.id];
			if (f.custom && !empty(v)) out.push({ fieldDefinitionId: f.id, key: f.customKey || f.key, stringValue: text(f, v) });
		});
		return out;
	};
	S.populateContainerObject = function (obj) {
		if (!obj) return;
		var t = target(obj);
		each(fields(), function (f) {
			var v = values[f.id];
			if (v === undefined) return;
			if (!f.custom) { if (f.props) put(f.record ? obj : t, f.props, f.dataType === 'LIST' ? (v ? v.Id : null) : v); }
			else {
				try { app.SetCustomFieldValue(t, f.id, text(f, v), f.dataType === 'LIST' ? v : null, f.customKey || null); }
				catch (e) { console.log('SetCustomFieldValue ' + f.id + ': ' + e); }
			}
		});
	};
	S.loadFromContainerObject = function (obj) {
		values = {};
		touched = {};
		if (!obj) return;
		var t = target(obj);
		each(fields(), function (f) {
			var v;
			if (f.custom) {
				try { var cv = app.GetCustomFieldObject(t, f.id); if (cv) v = fromValue(f, cv); } catch (e) { }
			}
			else if (f.props) {
				v = get(f.record ? obj : t, f.props);
				if (f.dataType === 'LIST') v = tag(v, f.listKey);
			}
			if (!empty(v)) values[f.id] = v;
		});
	};
	S.loadFromCardTransaction = function (transaction) {
		if (!transaction) return;
		var changed = [];
		ocrSet('AMOUNT', num(transaction.BillingAmount) !== null ? transaction.BillingAmount : transaction.TransAmount, true, changed);
		ocrSet('TAX_AMOUNT', transaction.VatAmount, true, changed);
		ocrSet('CURRENCY', tag(transaction.BillingCurrencyCode || transaction.CurrencyCode), true, changed);
		ocrSet('DESCRIPTION', transaction.Description || transaction.PosName, true, changed);
		ocrSet('STORE_NAME', transaction.PosName, true, changed);
		ocrSet('PURCHASE_DATE', transaction.DateCreated, true, changed);
		notify(changed);
	};
	S.loadExternalReceipt = function (id, receiptType, ignorePopulatedFields) {
		if (!http) return;
		http.Get('receipts/' + id + '?tagFormat=full').Then(function (r) {
			if (!r || r.status) return;
			var changed = [];
			ocrSet('AMOUNT', r.amount, ignorePopulatedFields, changed);
			ocrSet('TAX_AMOUNT', r.taxAmount, ignorePopulatedFields, changed);
			ocrSet('DESCRIPTION', r.description || r.storeName, ignorePopulatedFields, changed);
			ocrSet('PURCHASE_DATE', r.purchaseDate ? new Date(r.purchaseDate) : null, ignorePopulatedFields, changed);
			ocrSet('CURRENCY', tag(r.currency), ignorePopulatedFields, changed);
			notify(changed);
			if (app) app.ExternalReceiptLoaded(r);
		});
	};
	S.shouldStartOCR = function (ignorePopulatedFields) {
		// Without ignorePopulatedFields a scan only fills the fields still empty: it starts when one is.
		var start = find(function (f) { return f.ocr && f.kind === 'receipt'; }) !== null && (ignorePopulatedFields || find(function (f) { return f.ocr && empty(values[f.id]); }) !== null);
		if (start) { ocrRunning = true; status(); }
		return !!start;
	};
	S.loadFromOCRResponse = function (response, ignorePopulatedFields) {
		ocrRunning = false;
		var s = response ? response.Suggestions : null, changed = [];
		if (s) {
			ocrSet('AMOUNT', s.Amount, ignorePopulatedFields, changed);
			ocrSet('TAX_AMOUNT', s.TaxAmount, ignorePopulatedFields, changed);
			ocrSet('PURCHASE_DATE', s.PurchaseDate, ignorePopulatedFields, changed);
			ocrSet('CURRENCY', tag(s.Currency), ignorePopulatedFields, changed);
			if (s.Store) { ocrSet('DESCRIPTION', s.Store.Name, ignorePopulatedFields, changed); ocrSet('STORE_NAME', s.Store.Name, ignorePopulatedFields, changed); }
		}
		notify(changed);
		status();
	};
	S.stopOCR = function () { ocrRunning = false; status(); };
	// The rate per km of the car type: the category's default car type here, then the car type's own rate from the organization on the server.
	S.carTypeUpdated = function (carType) {
		each(S.currentCategory ? S.currentCategory.CarTypes : null, function (t) { if (t.IsDefault) values.RATE = t.Remuneration; });
		rules('RATE');
		notify(['RATE']);
		if (!http || !S.currentOrganizationId || !S.currentCategory) return;
		var categoryId = S.currentCategory.Id;
		http.Get('organizations/' + S.currentOrganizationId + '?format=full').Then(function (org) {
			each(org.services, function (s) {
				each(s.categories, function (c) {
					if (c.id === categoryId) each(c.carTypes, function (t) { if (t.type === carType) values.RATE = t.remuneration; });
				});
			});
			rules('RATE');
			notify(['RATE']);
		});
	};
	S.translate = function (translationKey, locale, containerObject) {
		var f = find(function (x) { return x.translationKey === translationKey; });
		return f ? f.name : translationKey;
	};
	S.validate = function (currentId) {
		var errors = [];
		each(fields(), function (f) {
			if (f.mandatory && empty(values[f.id]))
				errors.push({ id: f.id, propertyName: f.props ? f.props[0] : f.name, key: f.key, errorText: f.name + ' is required', checkType: 'BLOCKER', error: 'REQUIRED_FIELD' });
		});
		return errors;
	};
	return S;
})();
