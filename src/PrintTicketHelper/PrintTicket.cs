/*
 * Wraps a print ticket and its printer capabilities as two LINQ to XML trees, and edits the ticket
 * by copying Option, Property and ParameterInit elements from the capabilities tree into the
 * ticket tree. An instance is built either from XML copies, which loads the extra settings at
 * once, or from an IPrintSchemaTicket, after which loadpt, updateCapability and doload fill the
 * trees and the extra settings. Extra settings are held as JSON in two ticket parameters.
 * loadExtra parses them through JBus calls into ljs_extra_, and callers change that map. Commit
 * splits the map by the keys collected in r_js_extra_, Base64-encodes both parts back into the
 * parameters, and saves the ticket XML to the ticket's write stream. Most XML reads and writes
 * take m_cap_mutex_.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace PrintTicketHelper
{
	public class PrintTicket
	{
		private const int LOG_LEVEL_DEBUG = 8;

		// get name space from property ticket and capabilities
 		private XNamespace ns;
		/// <summary>
		/// Namespace used for the type attribute on the Value elements that SetParameterValue
		/// creates; ns holds the namespace used for every Feature, Option, Property and
		/// ParameterInit lookup.
		/// </summary>
		private XNamespace xsci;
		/// <summary>
		/// Namespace strings are cached once by the static constructor, and each instance turns
		/// them back into XNamespace values through implicit conversion.
		/// </summary>
		private static string strBuilder;
		private static string strBuilder2;

		/// <summary>
		/// Set only by the second constructor; when it is null, updateCapability does nothing and
		/// Commit skips writing the XML back.
		/// </summary>
		private IPrintSchemaTicket mPT;
		private IPrintSchemaCapabilities mCap;
		/// <summary>
		/// Ticket tree (mPTNode) and capabilities tree (mCapNode); every selector method reads
		/// options from mCapNode and writes copies of them into mPTNode.
		/// </summary>
		private XElement mPTNode;
		private XElement mCapNode;

		/// <summary>
		/// Working map of all extra settings: the extra parameter overlaid with the settings
		/// parameter. Commit writes whatever is left in it to the extra parameter.
		/// </summary>
		internal JBusType.json ljs_extra_ = new JBusType.json(JBusType.json_t.Object);
		/// <summary>
		/// Array of key names gathered by updateExtraEx; Commit moves these keys from ljs_extra_
		/// into m_js_extra_ so they are written to the settings parameter instead.
		/// </summary>
		internal JBusType.json r_js_extra_ = new JBusType.json(JBusType.json_t.Array);
		internal JBusType.json m_js_extra_ = new JBusType.json(JBusType.json_t.Object);

		
		/// <summary>
		/// Guards both XML trees and the loading flags; updateCapability, loadpt and most tree
		/// accessors lock on it.
		/// </summary>
		internal object m_cap_mutex_ = new object();
		/// <summary>
		/// Becomes true after the capabilities are loaded from mPT, so later updateCapability calls
		/// return at once.
		/// </summary>
		internal bool forceUpdateCapablity_ = false;

		// json-rpc web session handle to deal with extra params
		// when PrintTicket is constructed within CLI plugin, web session is unnecessary
		internal RenneRa.Handler sso_sess_ = null;

		// JBus bridge object to do JBus call.
		internal JBusCore.JBusBridge jbus_;

		internal String sess_id_ = "";

		/// <summary>
		/// Cleared by loadExtra when the ticket has no settings parameter. While it is false, the
		/// device JBus calls and the settings split in Commit are skipped.
		/// </summary>
		internal bool added_ = true;

		static PrintTicket()
		{
			strBuilder = PSFNamespaceManager.ns.ToString();
			strBuilder2 = PSFNamespaceManager.xsci.ToString();
		}

		public PrintTicket(XElement cap,XElement pt, String a_sessionID, String nativeSessionID)
		{
			// Deep copies of pt and cap are taken, so edits never reach the caller's elements.
			this.ns = strBuilder;
			this.xsci = strBuilder2;

			mPTNode = new XElement(pt);
			mCapNode = new XElement(cap);

			sess_id_ = nativeSessionID;

			if ( !String.IsNullOrWhiteSpace(a_sessionID) ) {
				this.sso_sess_ = RenneRa.Handler.GetSessionHandler(a_sessionID);
			}

			this.jbus_ = new JBusCore.JBusBridge(nativeSessionID);
			// The extra settings are read from the copied ticket right away; this needs mPTNode,
			// which is why it runs after the copies are made.
			this.loadExtra();
		}

		/// <summary>
		/// With this constructor both XML trees start empty. Call loadpt and updateCapability, then
		/// doload: loadExtra reads parameters from mPTNode, so it must come after loadpt.
		/// </summary>
		public PrintTicket(IPrintSchemaTicket mPt, String a_sessionID, String nativeSessionID)
		{
			this.sso_sess_ = RenneRa.Handler.GetSessionHandler(a_sessionID);
			this.jbus_ = new JBusCore.JBusBridge(nativeSessionID);

			this.ns = strBuilder;
			this.xsci = strBuilder2;
			this.mPT = mPt;

			sess_id_ = nativeSessionID;
		}

		public void setPT(XElement pt){
			mPTNode = new XElement(pt);
		}

		public void updateCapability() {
			// Checked before and again inside the lock, so concurrent callers load the
			// capabilities only once and later calls skip the lock.
			if ( forceUpdateCapablity_ )
				return;

			lock (m_cap_mutex_) {
				if (forceUpdateCapablity_ )
					return;

				if ( this.mPT == null ){
					return;
				}
				this.mCap = this.mPT.GetCapabilities();
				Stream stream = this.mCap.GetReadStream();
				mCapNode = XElement.Load(stream);
				forceUpdateCapablity_ = true;
				// Bit test on the log level: with level 12 (8|4), 12 & 8 == 8 and debug output is
				// written; with level 4, 4 & 8 == 0 and it is skipped.
				if ( (FWLogger.Logger.GetCurrentLogLevel() & LOG_LEVEL_DEBUG) == LOG_LEVEL_DEBUG ) {
					FWLogger.Logger.Debug(("[PrintTicket_updateCapability]mCapNode:"+ mCapNode.ToString()),"pt.cs","updateCapability","test_desktop",243);
				}

			}
		}


		public void loadpt() {

				FWLogger.Logger.Performance("[PrintTicket.loadpt] start:","pt.cs","loadpt","test_desktop",251);
				lock (m_cap_mutex_) {
					// Relies on mPT from the second constructor. The parse replaces the whole
					// ticket tree, so any edits made earlier to mPTNode are dropped.
					mPTNode = XElement.Load(this.mPT.GetReadStream());
				}
				if ( (FWLogger.Logger.GetCurrentLogLevel() & LOG_LEVEL_DEBUG) == LOG_LEVEL_DEBUG ) {
					FWLogger.Logger.Debug(("[loadpt]mPTNode:" + mPTNode.ToString()),"pt.cs","loadpt","test_desktop",260);
				}
				FWLogger.Logger.Performance("[PrintTicket.loadpt] end:","pt.cs","loadpt","test_desktop",263);

			
		}
		
		// this should be called during setup only

		public bool doload() {
			lock (m_cap_mutex_) {
				this.loadExtra();
				return true;
			}
		}

		/// <summary>
		/// Rebuilds ljs_extra_ and m_js_extra_ from the ticket. A missing settings parameter clears
		/// added_; a missing extra parameter returns with an empty ljs_extra_; any later JBus
		/// failure is swallowed, which can leave the map partly filled.
		/// </summary>
		private void loadExtra() {
			this.ljs_extra_ = new JBusType.json(JBusType.json_t.Object);
			this.m_js_extra_ = new JBusType.json(JBusType.json_t.Object);

			JBusType.json js = "";
			try {
				// GetParameterValue throws PrintTicketException when the ticket has no such
				// ParameterInit; that exception is what turns added_ off.
				js = this.GetParameterValue(CLIPDM.SETTINGS_KEY);
			} catch ( Exception ) {
				added_ = false;
			}

			JBusType.json extra = "";
			// get extra settings first
			try {
				extra = this.GetParameterValue(CLIPDM.EXTRA_KEY);

			} catch ( Exception ) {
				return;
			}

			try {
				if ( !String.IsNullOrWhiteSpace((string)extra) ) {
					// parse JSON
					extra = (JBusType.json)this.jbus_.JCall("JSON.parse", new List<JBusType.JSON> { extra.asJSON(), new JBusType.JSON(CLIPDM.LAST_SETTINGS) });
					if ( added_ ) {
						try {
							// When the device is not yet registered, a plug event carrying the
							// device and native session ids is fired first. The device config then
							// replaces the parsed extra. A failure in either call leaves the
							// parsed JSON as it was.
							var b_valid = this.jbus_.JCall("Device.isAddedDevice", new object[] { CLIPDM.DEVICE_ID }).asBool();
							if (!b_valid) {
								this.jbus_.JCall("Event.fireEvent", new object[] { CLIPDM.DEVICE_PLUGED, new Dictionary<string, string> { { "deviceID", CLIPDM.DEVICE_ID }, { "sessionID", this.sess_id_ } } });
							}
							extra = (JBusType.json)this.jbus_.JCall("Device.getDeviceConfig", new object[] { extra.asJSON() });
						} catch (Exception) {
						}
					}

					// Round trip through UTF-8 text, so ljs_extra_ is a separately parsed object.
					this.ljs_extra_ = JBusType.json.parse(extra.ToUTF8());


				}

				// then check settings
				if (!String.IsNullOrWhiteSpace ((string)js)) {
					// Settings are merged after the extra values, so a key present in both ends up
					// with the settings value.
					this.m_js_extra_ = (JBusType.json)this.jbus_.JCall ("JSON.parse", new List<JBusType.JSON> { js.asJSON(), new JBusType.JSON (CLIPDM.SETTINGS_KEY) });
					foreach (JBusType.jsonPair s in this.m_js_extra_) {
						this.ljs_extra_ [s.key] = s.value;
					}
				}
				if ( (FWLogger.Logger.GetCurrentLogLevel() & LOG_LEVEL_DEBUG) == LOG_LEVEL_DEBUG ) {
					FWLogger.Logger.Debug(("[doload]ljs_extra_:" + this.ljs_extra_.stringify(false)), "pt.cs", "doload","test_desktop", 338);
				}
			} catch ( Exception ) {

			}
		}

		public JBusType.json getExtra() {
			return this.ljs_extra_;
		}

		public XElement GetPrintTicketAsXNode()
		{
			return mPTNode; 
		} 

		/// <summary>
		/// Order matters: the parameters are set in mPTNode before it is saved, so the timestamp
		/// and both encoded JSON blobs end up in the XML written to mPT.
		/// </summary>
		public void Commit()
		{
			// keep updated with timestamp
			TimeSpan tt = (DateTime.UtcNow - new DateTime(1970,1,1));
			// Milliseconds since the Unix epoch: 10,000 ticks make a millisecond, so 1.5 s after
			// the epoch gives 15,000,000 ticks and writes "1500".
			this.SetParameterValue(CLIPDM.EXTRACTGIME_KEY, (tt.Ticks/10000).ToString());

			bool logging = false;
			if ( (FWLogger.Logger.GetCurrentLogLevel() & LOG_LEVEL_DEBUG) == LOG_LEVEL_DEBUG ) {
				logging = true;
				FWLogger.Logger.Debug(("[Commit]pt.Commit.node:" + this.ljs_extra_.stringify(false)),"pt.cs","Commit","test_desktop",367);
				FWLogger.Logger.Debug(("ljs_extra length:" + this.ljs_extra_.stringify(false).Length),"pt.cs","Commit","test_desktop",368);
			}

			if ( added_ ) {
				// filter unwanted property 
				for ( var i = 0; i < r_js_extra_.Count(); ++i ) {
					var key = (String)r_js_extra_[i];
					if ( this.ljs_extra_.ContainsKey(key) ) {
						this.m_js_extra_[key] = ljs_extra_[key];
						ljs_extra_.Remove(key);
					}
				}
				// The settings parameter is written only when the object has at least one key;
				// otherwise any earlier value stays in the ticket.
				if ( this.m_js_extra_.Count() > 0 ) {
					var ss = this.m_js_extra_.stringify(false);
					ss = (String)(JBusType.json)this.jbus_.JCall("encodeBase64", new List<JBusType.JSON> { new JBusType.JSON(ss), new JBusType.JSON (CLIPDM.ENCODING_UTF8)});
					// write settings into psf
					this.SetParameterValue(CLIPDM.SETTINGS_KEY,ss);
				}
			}

			// write extra settings even it is literally empty
			var sl = ljs_extra_.stringify(false);

			if ( added_ ) {
				// For a known device, the remaining extra JSON is first transformed by the device
				// before being encoded.
				JBusType.json temjs = (JBusType.json)this.jbus_.JCall("Device.getConfigFromExtra", new List<JBusType.JSON> { new JBusType.JSON(sl) });
				sl = (String)(JBusType.json)this.jbus_.JCall("encodeBase64", new List<JBusType.JSON> { temjs.asJSON(), new JBusType.JSON (CLIPDM.ENCODING_UTF8)});
			}
			else {
				sl = (String)(JBusType.json)this.jbus_.JCall ("encodeBase64", new List<JBusType.JSON> { new JBusType.JSON (sl), new JBusType.JSON (CLIPDM.ENCODING_UTF8) });
			}
			this.SetParameterValue(CLIPDM.EXTRA_KEY,sl);

			// write back to psf			
			if ( this.mPT != null ) {
				var sp_output = this.mPT.GetWriteStream();
				try {
					if ( logging ) {
						FWLogger.Logger.Debug(("pt.commit.mPTNode:" + mPTNode.ToString()),"pt.cs","Commit","test_desktop",411);
					}
					// The ticket XML is written into the print ticket's stream, and the stream is
					// disposed before NotifyXmlChanged is raised.
					this.mPTNode.Save(sp_output);

				} finally {
					if ( sp_output != null )
						((IDisposable)sp_output).Dispose();
				}
                this.mPT.NotifyXmlChanged();
			}
		}
		

		// get the first descendant element with the given name attribute

		private XElement findNode(XElement parent, XName elementName, String name) {
				XElement s;
				s = parent.Descendants(elementName).Where(delegate(XElement node)
					{
						return node.Attribute("name").Value == name;
					}).FirstOrDefault();
				return s;
		}

		// feature option, get the property option element. scored_prop,value - String

		private XElement findScoredOption(XElement feature, String scoredProperty, String value) {
			XElement s;
			IEnumerable<ElementPair<XElement,XElement>> candidates = feature.Elements(ns + "Option")
				.SelectMany((XElement option) => option.Elements(ns + "ScoredProperty"), (XElement option, XElement scored) => new ElementPair<XElement, XElement>(option, scored))
				.Where(pair => pair.prop.Attribute("name").Value == scoredProperty);
			s = candidates
				.SelectMany((ElementPair<XElement, XElement> pair) => pair.prop.Elements(ns + "Value"), (ElementPair<XElement, XElement> pair, XElement val) => new ElementTriple<ElementPair<XElement, XElement>, XElement>(pair, val))
				.Where(triple => triple.val.Value == value)
				.Select(triple => triple.ev.opt)
			    .SingleOrDefault();
			return s;
		}

		// feature ScoredProperty option, get the feature option element.

		private XElement findPropertyOption(XElement feature, String property) {
			XElement o;
			IEnumerable<ElementPair<XElement,XElement>> candidates = feature.Elements(ns + "Option")
				.SelectMany((XElement option) => option.Elements(ns + "Property"), (XElement option, XElement prop) => new ElementPair<XElement, XElement>(option, prop))
				.Where(pair => pair.prop.Attribute("name").Value == property);

			o = candidates.Select(pair => pair.opt)
				 .SingleOrDefault();


			return o;
		}

		// feature ScoredProperty option, get the feature option element.

		private XElement findScoredPropertyOption(XElement feature, String scoredProperty) {
			XElement o;
			IEnumerable<ElementPair<XElement,XElement>> candidates = feature.Elements(ns + "Option")
				.SelectMany((XElement option) => option.Elements(ns + "ScoredProperty"), (XElement option, XElement scored) => new ElementPair<XElement, XElement>(option, scored))
				.Where(pair => pair.prop.Attribute("name").Value == scoredProperty);
			o = candidates.Select(pair => pair.prop)
			    .SingleOrDefault();
			return o;
		}

		public string GetSelectedOption(string feature)
		{

			lock ( m_cap_mutex_ ) {
				String value;
				XElement f = findNode (this.mPTNode, ns + "Feature", feature);

				if (f == null) {
					throw new PrintTicketException ("feature [" + feature + "] is not supported");
				}
				// Reads the name of the first Option under the ticket's feature; a feature without
				// an Option raises a null reference.
				value = f.Element (ns + "Option").Attribute ("name").Value;
				return value;
			}
		}

		/// <summary>
		/// Selects the capability option whose scored property has the given value. A copy of it,
		/// without selectionType and its first Property, replaces the ticket's option, or becomes a
		/// new Feature at the ticket root.
		/// </summary>
		public void setOptionByScoredProperty (String feature, String scoredProperty, String value) {
			lock ( m_cap_mutex_ ) {
				XElement f = findNode (this.mCapNode, ns + "Feature", feature);

				if (f == null) {
					throw new PrintTicketException ("feature [" + feature + "] is not supported");
				}

				XElement feature_opt;
				feature_opt = findScoredOption(f, scoredProperty, value);
				if ( feature_opt == null ) {
					throw new PrintTicketException ("feature [" + scoredProperty + "] is not supported " + value);
				}
				// clone node so as to remove                        
				feature_opt = new XElement(feature_opt);
				feature_opt.SetAttributeValue ("selectionType", null);

				// Only the first direct Property child is removed; any others stay in the copied
				// option.
				XElement opt_prop = feature_opt.Element (ns + "Property");
				if (opt_prop != null)
					opt_prop.Remove ();

				XElement xe2;
				xe2 = findNode(this.mPTNode, ns + "Feature", feature);
				if (xe2 != null) {
					// remove existing option
					xe2.Element (ns + "Option").Remove ();
					// overwrite
					xe2.Add (feature_opt);
				} else {
					// scrap, add one
					xe2 = new XElement (ns + "Feature");
					xe2.SetAttributeValue ("name", feature);
					xe2.Add (feature_opt);
					this.mPTNode.Add (xe2);
				}
			}
		}

		// scored_prop value

		public void SetPropertyValue(string feature, string property, string value)
		{
			lock ( m_cap_mutex_ ) {
				XElement f = findNode (this.mCapNode, ns + "Feature", feature);

				if (f == null) {
					throw new PrintTicketException ("feature [" + feature + "] is not supported");
				}

				var target_prop = findPropertyOption (f, property);

				// No option carries the property directly, so the first Property of that name
				// anywhere under the capability feature is used; if there is none, this throws a
				// null reference.
				if (target_prop == null) {
					var prop_def = findNode (f, ns + "Property", property);
					prop_def.Element (ns + "Value").Value = value;

					// update feature
					var pt_feature = findNode(this.mPTNode, ns + "Feature", feature);
					if (pt_feature != null) {
						var new_opt = findNode (pt_feature, ns + "Property", property);

						if(new_opt != null)
						{
							new_opt.Element (ns + "Value").Value = value;
						}
						else
						{
							// should not be here, mean script has bugs.
							pt_feature.Add (new XElement(prop_def));
						}
					} else {
						pt_feature = new XElement (ns + "Feature");
						pt_feature.SetAttributeValue ("name", feature);
						pt_feature.Add (new XElement(prop_def));
						this.mPTNode.Add (pt_feature);
					}
				} else {
					// The ticket's current option is cloned, its old copy of the property is
					// dropped, and the changed property is added before the clone replaces the
					// option. If the ticket lacks the feature, only the capabilities tree changes.
					var changed_prop = findNode(target_prop, ns + "Property", property);
					changed_prop.Element (ns + "Value").Value = value;

					// update feature
					var pt_feature = findNode(this.mPTNode, ns + "Feature", feature);
					if ( pt_feature != null ) {
                        var cloneFeatureOption = new XElement(pt_feature.Element(ns + "Option"));
                        if (cloneFeatureOption != null)
						{
                            var target_pro = findNode(cloneFeatureOption, ns + "Property", property);
                            if (target_pro != null)
                            {
                                target_pro.Remove();
                            }
						}
                        pt_feature.Element(ns + "Option").Remove();
                        // put changed target property into cloned cloneFeatureOption
                        cloneFeatureOption.Add(new XElement(changed_prop));

                        // overwrite result to feature
                        pt_feature.Add(cloneFeatureOption);						
					}
				}
			}
		}

		/// <summary>
		/// features is a JSON array of names from outer to inner feature. Each name is looked up
		/// under the previous match, and missing levels are created in the ticket along the same
		/// path.
		/// </summary>
		public void SetNestedPropertyValue(JBusType.json features, string property, string value)
		{
			lock ( m_cap_mutex_ ) {
				string first_key = features[0];
				var target_fs = new List<XElement> ();
				XElement cur = this.mCapNode;
				for(var i = 0; i < features.Count(); ++i)
				{
					string xml_feature = features[i];
					var cap_feature = findNode (cur, ns + "Feature", xml_feature);
					if (cap_feature == null) {
						throw new PrintTicketException ("feature [" + xml_feature + "] is not supported");
					}
					target_fs.Add(cap_feature);
					cur = cap_feature;
				}
				var targetPR = findPropertyOption (target_fs.Last (), property);

				if (targetPR == null) {
					throw new PrintTicketException ("ScoredProperty is not defined");
				}
				var target_prop = findNode (targetPR, ns + "Property", property);
				target_prop.Element (ns + "Value").Value = value;

				// update feature
				cur = this.mPTNode;
				foreach(XElement feature in target_fs)
				{
					var pt_feature = findNode (cur, ns + "Feature", feature.Attribute("name").Value);
					if(pt_feature == null)
					{
						var target_new = new XElement(ns + "Feature");
						target_new.SetAttributeValue ("name", feature.Attribute("name").Value);
						cur.Add (target_new);
						cur = target_new;
					}
					else{
						cur = pt_feature;
					}
				}
				// remove option existed
				cur.Elements(ns + "Option").Remove();

				// add target option, without the capabilities' selectionType
				targetPR = new XElement (targetPR);
				targetPR.SetAttributeValue ("selectionType", null);
				cur.Add (targetPR);
			}
		}

		/// <summary>
		/// Same path walk as SetNestedPropertyValue, but the option is chosen by name and added
		/// without its Property children or selectionType.
		/// </summary>
		public void SetSelectedOption(JBusType.json features, string option)
		{		
			lock ( m_cap_mutex_ ) {
				string first_key = features[0];
				var target_fs = new List<XElement> ();
				XElement cur = this.mCapNode;
				// get target feature
				for(var i = 0; i < features.Count(); ++i)
				{
					var cap_feature = findNode (cur, ns + "Feature", features[i]);
					if (cap_feature == null) {
						throw new PrintTicketException ("feature [" + (string)features [i] + "] is not supported");
					}
					target_fs.Add(cap_feature);
					cur = cap_feature;
				}

				// get target option
				var target_opt = findNode(target_fs.Last (), ns + "Option", option);

				if (target_opt == null) {
					throw new PrintTicketException ("Option [" + option + "] is not supported");
				}
				// clone the option so we can remove its sub node
				target_opt = new XElement (target_opt);
				target_opt.SetAttributeValue ("selectionType", null);
				target_opt.Elements(ns + "Property").Remove();

				// update feature
				cur = this.mPTNode;
				foreach(XElement feature in target_fs)
				{
					var pt_feature = findNode (cur, ns + "Feature", feature.Attribute("name").Value);
					if(pt_feature == null) // node not found
					{
						var target_new = new XElement(ns + "Feature");
						target_new.SetAttributeValue ("name", feature.Attribute("name").Value);
						cur.Add (target_new);
						cur = target_new;
					}
					else{
						cur = pt_feature;
					}
				}
				// remove option existed
				cur.Elements(ns + "Option").Remove();

				// add target option
				cur.Add (target_opt);
			}
		}

		/// <summary>
		/// Wraps a single feature name in a one-element array, so the nested lookup is used for
		/// top-level features too.
		/// </summary>
		public void SetSelectedOption(String feature, String option) {
			JBusType.json j_feature = new JBusType.json (JBusType.json_t.Array);
			j_feature.push (feature);
			this.SetSelectedOption (j_feature, option);
		}

		// feature

		public String[] GetAllOptions(string feature)
		{
			lock ( m_cap_mutex_ ) {
				XElement f = findNode (this.mCapNode, ns + "Feature", feature);

				if (f == null) {
					throw new PrintTicketException ("feature [" + feature + "] is not supported");
				}

				// Only direct Option children of the capability feature are listed, in document
				// order.
				var option_names = f.Elements (ns + "Option").Select (e => e.Attribute ("name").Value);

				return option_names.ToArray ();
			}
		}

		public XElement[] GetAllOptionsXElement(string feature){
			lock ( m_cap_mutex_ ) {	
				XElement f = findNode (this.mCapNode, ns + "Feature", feature);

				if (f == null) {
					throw new PrintTicketException ("feature [" + feature + "] is not supported");
				}

				// The returned elements are the live nodes of mCapNode, so changing them changes
				// the capabilities tree.
				var options = f.Elements (ns + "Option").Select (e => e);

				return options.ToArray ();
			}
		}


		public String GetParameterValue(String name)
		{
			lock ( m_cap_mutex_ ) {
				XElement e = findNode (this.mPTNode, ns + "ParameterInit", name);

				if (e == null) {
					throw new PrintTicketException ("parameter [" + name + "] is not supported");
				}
				var value = e.Element (ns + "Value").Value;

				return value;
			}
		}

		public void SetParameterValue(String name, String value)
		{
			lock ( m_cap_mutex_ ) {
				// An existing ParameterInit only has its Value text replaced. Otherwise, a new
				// ParameterInit is appended whose Value type attribute comes from the capability
				// ParameterDef's psk:InitialValue property when that definition exists.
				XElement params_node = findNode (this.mPTNode, ns + "ParameterInit", name); 
				if ( params_node != null ) {
					params_node.Element (ns + "Value").Value = value;
				} else {
					// get target param node
					var paramdef = findNode (this.mCapNode, ns + "ParameterDef", name);
					var init_vaule ="";
					if (paramdef != null) {
						init_vaule = findNode (paramdef, ns + "Property", "psk:InitialValue").Element (ns + "Value").Value;
					}

					// build featurue node
					XElement param_init = new XElement (ns + "ParameterInit");
					param_init.SetAttributeValue ("name", name);
					XElement value_element = new XElement (ns + "Value");
					value_element.SetAttributeValue (xsci+ "type",init_vaule) ;
					value_element.Value = value;
					param_init.Add (value_element);

					// add target node
					this.mPTNode.Add (param_init);

				}
			}
		}

		/// <summary>
		/// update extra property to printticket, if printer script run updateExtra()
		/// </summary>
		/// <param name="ex">ex.</param>

		public void updateExtraEx(JBusType.json ex)
		{
			lock ( m_cap_mutex_ ) {
				if ( ex.getType() == JBusType.json_t.Array ) {
					for(var i = 0; i < ex.Count(); ++i)
					{
						this.r_js_extra_.push_back(ex[i]);
					}
				} else {
					this.r_js_extra_.push_back(ex);
				}
			}
		}

		// check the printticket wether has the extra parameters or not

		public bool hasExtra()
		{
			lock ( m_cap_mutex_ ) {
				XElement e = findNode (this.mPTNode, ns + "ParameterInit", CLIPDM.EXTRA_KEY);
				return (e != null);
			}
		}
		
		/// <summary>
		/// Copies each key of a_extra over ljs_extra_, replacing existing values. Like the other
		/// extra-setting accessors, it does not take m_cap_mutex_.
		/// </summary>
		public void SetExtra(JBusType.json a_extra)
		{
			foreach (JBusType.jsonPair s in a_extra) {
				this.ljs_extra_ [s.key] = s.value;
			}
		}

		public void SetExtraSetting(String key, String val)
		{
			this.ljs_extra_ [key] = val;
		}

		public String GetExtraSetting(String key)
		{
			String val = this.ljs_extra_ [key];
			return val;
		}
		
		// property, value of option

		public string GetProperty(string name)
		{
			lock ( m_cap_mutex_ ) {
				// Takes the first Property with that name at any depth of the ticket, whichever
				// feature it belongs to.
				XElement prop = findNode(this.mPTNode,ns+"Property",name);

				if ( prop == null ) {
					throw new PrintTicketException ("ScoredProperty [" + name + "] is not supported");
				}
				
				string value = prop.Element(this.ns+"Value").Value;
				return value;
			}
		}

		public XElement getCapXML(){
			return this.mCapNode;
		}

	}
	
}
