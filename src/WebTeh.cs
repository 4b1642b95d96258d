/*
 * Renders an ASP.NET server control that emits an HTML canvas plus a script include, with the
 * editor's settings passed as data- attributes, and carries the editor's document back to the
 * server through a hidden form field. OnInit derives the element, script variable and hidden field
 * names, LoadPostData reads the posted hidden value into Data, and Render writes the canvas and
 * the client-side glue script. Before rendering, a license routine runs that accepts a key or
 * falls back to a registry-based evaluation period. For server keys it also counts machines
 * through a remote list. All license state lives in static fields, so it is shared by every
 * instance and request in the process.
 */
using System;
using System.IO;
using System.Web;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace CalvoTia.WebTeh
{
    /// <summary>
    /// Designer markup inserted when the control is dropped onto a page; {0} is replaced with the
    /// tag prefix.
    /// </summary>
    [ToolboxData("<{0}:WebTeh Text='WebTeh' runat=\"server\"> </{0}:WebTeh>")]
    public class WebTeh : System.Web.UI.WebControls.WebControl, IPostBackDataHandler
    {
        /// <summary>
        /// Set in OnInit from UniqueID; it serves as the canvas id, the client-side script variable
        /// name and the hidden field suffix.
        /// </summary>
        private string id;
        private string DqId;
        private string TejName;
        private string DqTejName;
        private string HdnName;
        /// <summary>
        /// Exposed as FireEvents but not written into any rendered attribute by this class.
        /// </summary>
        private string PropFireEvents = "";
        private bool PropWordWrap = true;
        private bool PropPageMode = true;
        private bool PropPrintViewMode = true;
        private bool PropFittedView = false;
        private bool PropShowMenu = true;
        private bool PropShowStatusBar = true;
        private bool PropShowRuler = true;
        private bool PropShowVertRuler = true;
        private bool PropShowToolBar = true;
        private bool PropBorderMargin = true;
        private bool PropRTFOutput = true;
        private bool PropReadOnlyMode = false;
        private bool PropVertScrollBar = true;
        private bool PropHorzScrollBar = true;
        private bool PropServerDataXfer=true;
        /// <summary>
        /// Document content, round-tripped through the hidden field; AddAttributesToRender rewrites
        /// quotes and line breaks in it before it is written out.
        /// </summary>
        private string PropData = "";
        private string PropPosition="absolute";
        private string PropBorder="1px solid";
        private int PropLeft=100;
        private int PropTop=100;
        private int PropWidth=500;
        private int PropHeight=500;
        private int PropTabIndex=0;
        private int PropZOrder=0;
        private string PropHtKey = "";
        private string PropStKey = "";
        private string PropDictPath = "";
        /// <summary>
        /// Script URL written into the script tag in Render; it must define TerInit for the
        /// generated client script to work.
        /// </summary>
        private string PropCodebase = "terh28.js";

		/// <summary>
		/// These license fields are static, so setting TejKey, TejLicenseNo or CompanyName on any
		/// instance changes them for all instances in the process.
		/// </summary>
		private static string PropTejKey = "";
		private static string PropTejLicenseNo = "";
		private static string PropCompanyName = "";
		private static string PropLocalLicFile = "";
		/// <summary>
		/// True until a key passes CheckEval; Render sets it back to true after each licensed
		/// render so the next render checks again.
		/// </summary>
		private static bool eval = true;
		private static bool expired = false;
        private string LicenseMsg = "";
		/// <summary>
		/// Recomputed by CheckEval from the registry start date; the period is 15 days.
		/// </summary>
		static int EvalDaysRemaining = 15;
		static int EvalDaysUsed = 0;

		static string LicenseFile = "";
		static string LicenseWord = "";
		static string LicenseHost = "";
		static string MacAddr = "";
		/// <summary>
		/// Allowed machine count for server licenses; -1 means no count enforcement, for example
		/// after a network failure.
		/// </summary>
		static int LicenseCount = -1;
		static DateTime LicensePulseDate = DateTime.Today;
		static bool IsServerLicense = true;
		static bool exceeded = false;
        static bool BadLicNbr = false;

		/// <summary>
		/// These three are combined in CheckEval into the pattern a supplied key is compared
		/// against.
		/// </summary>
		static string ky1 = "X8RU311X";
		static string ky2 = "XK2U622X";
		static string ky3 = "X872523X";

		/// <summary>
		/// Guards the CheckEval call in Render; static, so one successful check covers every
		/// control until Render clears it again.
		/// </summary>
		static bool LicenseChecked = false;

		/// <summary>
		/// The base constructor makes the control's outer tag a canvas element.
		/// </summary>
		public WebTeh()
			: base("canvas")
        {
        }

        /// <summary>
        /// Builds the names the rendered markup and script depend on, then registers for postback
        /// data.
        /// </summary>
        protected override void OnInit(EventArgs ev)
        {
            string name=this.UniqueID;
            // Colons in UniqueID are not valid in a script identifier, so they become underscores;
            // the result names the JavaScript variable and the Save function.
            name = name.Replace(':', '_');
            id = name;
            DqId = dq(name);
            TejName=id;
            DqTejName=dq(TejName);
            HdnName="hdn_"+id;
            base.OnInit(ev);
            // Registering makes the page call LoadPostData on every postback, which is needed
            // because the posted field is named hdn_ plus the id rather than UniqueID.
            if (this.Page != null)
                this.Page.RegisterRequiresPostBack(this);
        }
        
        [Bindable(true)]
        [Category("Events")]
        [Description("Events to catch in this application")]
        public string FireEvents
        {
            get {
                return PropFireEvents;
            }
            set
            {
                PropFireEvents = value;
            }
        }
        
        [Bindable(true)]
        [Category("Editing")]
        [Description("Wrap text lines")]
        public bool WordWrap
        {
            get
            {
                return PropWordWrap;
            }
            set
            {
                PropWordWrap = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display wysiwyg page layout")]
        public bool PageMode
        {
            get
            {
                return PropPageMode;
            }
            set
            {
                PropPageMode = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display page breaks")]
        public bool PrintViewMode
        {
            get
            {
                return PropPrintViewMode;
            }
            set
            {
                PropPrintViewMode = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display in the browser mode")]
        public bool FittedView
        {
            get
            {
                return PropFittedView;
            }
            set
            {
                PropFittedView = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Show menu")]
        public bool ShowMenu
        {
            get
            {
                return PropShowMenu;
            }
            set
            {
                PropShowMenu = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Show status bar")]
        public bool ShowStatusBar
        {
            get
            {
                return PropShowStatusBar;
            }
            set
            {
                PropShowStatusBar = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Show horizontal ruler")]
        public bool ShowRuler
        {
            get
            {
                return PropShowRuler;
            }
            set
            {
                PropShowRuler = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Show vertical ruler")]
        public bool ShowVertRuler
        {
            get
            {
                return PropShowVertRuler;
            }
            set
            {
                PropShowVertRuler = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Show toolbar")]
        public bool ShowToolBar
        {
            get
            {
                return PropShowToolBar;
            }
            set
            {
                PropShowToolBar = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display white border around the text area")]
        public bool BorderMargin
        {
            get
            {
                return PropBorderMargin;
            }
            set
            {
                PropBorderMargin = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Save the file in the RTF format")]
        public bool RTFOutput
        {
            get
            {
                return PropRTFOutput;
            }
            set
            {
                PropRTFOutput = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Read-Only mode")]
        public bool ReadOnlyMode
        {
            get
            {
                return PropReadOnlyMode;
            }
            set
            {
                PropReadOnlyMode = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display vertical scroll bar")]
        public bool VertScrollBar
        {
            get
            {
                return PropVertScrollBar;
            }
            set
            {
                PropVertScrollBar = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Display horizontal scroll bar")]
        public bool HorzScrollBar
        {
            get
            {
                return PropHorzScrollBar;
            }
            set
            {
                PropHorzScrollBar = value;
            }
        }

        /// <summary>
        /// The setter writes a static field, so the key applies process-wide.
        /// </summary>
        [Bindable(true)]
        [Category("Editing")]
        [Description("Set the editor license key")]
        public string TejKey
        {
            get
            {
                return PropTejKey;
            }
            set
            {
                PropTejKey = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Set the editor license number (a number starting with srab or smo)")]
        public string TejLicenseNo
        {
            get
            {
                return PropTejLicenseNo;
            }
            set
            {
                PropTejLicenseNo = value;
            }
        }

		/// <summary>
		/// Setting this also feeds the license file name; CheckLicenseCount trims and sanitizes the
		/// stored value in place.
		/// </summary>
		[Bindable(true)]
		[Category("Editing")]
		[Description("Set the company name for your license")]
		public string CompanyName
		{
			get
			{
				return PropCompanyName;
			}
			set
			{
                PropCompanyName = value;
			}
		}

        [Bindable(true)]
        [Category("Editing")]
        [Description("Set the HTML Add-on license key")]
        public string HtmlAddOnKey
        {
            get
            {
                return PropHtKey;
            }
            set
            {
                PropHtKey = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("Set the SpellTime license key")]
        public string SpellTimeKey
        {
            get
            {
                return PropStKey;
            }
            set
            {
                PropStKey = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [Description("SpellTime Dictionary Directory")]
        public string DictPath
        {
            get
            {
                return PropDictPath;
            }
            set
            {
                PropDictPath = value;
            }
        }

        /// <summary>
        /// When false, Render omits the hidden field and the client script, so Data is never posted
        /// back.
        /// </summary>
        [Bindable(true)]
        [Category("Editing")]
        [Description("Transfer document data between server and client")]
        public bool ServerDataXfer
        {
            get
            {
                return PropServerDataXfer;
            }
            set
            {
                PropServerDataXfer = value;
            }
        }

        [Bindable(true)]
        [Category("Editing")]
        [DefaultValue("")]
        [Description("Document data")]
        public string Data
        {
            get
            {
                return PropData;
            }
            set
            {
                PropData = value;
            }
        }

        [Bindable(true)]
        [Category("Construction")]
        [Description("Set the codebase for the Toc control")]
        public string Codebase
        {
            get
            {
                return PropCodebase;
            }
            set
            {
                PropCodebase = value;
            }
        }
        
        [Bindable(true)]
        [Category("Construction")]
        [Description("Set position to 'absolute', 'relative', or '' ")]
        public string Position
        {
            get
            {
                return PropPosition;
            }
            set
            {
                PropPosition = value;
            }
        }

        [Bindable(true)]
        [Category("Left")]
        [Description("Specify left poistion in pixels")]
        public int Left
        {
            get
            {
                return PropLeft;
            }
            set
            {
                PropLeft = value;
            }
        }
        
        [Bindable(true)]
        [Category("Top")]
        [Description("Specify top poistion in pixels")]
        public int Top
        {
            get
            {
                return PropTop;
            }
            set
            {
                PropTop = value;
            }
        }
        
        [Bindable(true)]
        [Category("Width")]
        [Description("Specify width in pixels")]
        public int Width
        {
            get
            {
                return PropWidth;
            }
            set
            {
                PropWidth = value;
            }
        }
        
        [Bindable(true)]
        [Category("Height")]
        [Description("Specify Height in pixels")]
        public int Height
        {
            get
            {
                return PropHeight;
            }
            set
            {
                PropHeight = value;
            }
        }
        
        [Bindable(true)]
        [Category("ZOrder")]
        [Description("Specify ZOrder")]
        public int ZOrder
        {
            get
            {
                return PropZOrder;
            }
            set
            {
                PropZOrder = value;
            }
        }
        
        /// <summary>
        /// Rendered as the canvas tabindex attribute.
        /// </summary>
        [Bindable(true)]
        [Category("TabIndex")]
        [Description("Specify left poistion in pixels")]
        public int TabIndex
        {
            get
            {
                return PropTabIndex;
            }
            set
            {
                PropTabIndex = value;
            }
        }
        
        [Bindable(true)]
        [Category("Border")]
        [Description("Specify border in CSS format")]
        public string Border
        {
            get
            {
                return PropBorder;
            }
            set
            {
                PropBorder = value;
            }
        }
        
        /// <summary>
        /// Copies the posted hidden field into Data when present; an absent field leaves the
        /// previous value. Returning false means RaisePostDataChangedEvent is never requested.
        /// </summary>
        bool IPostBackDataHandler.LoadPostData(string PostDataKey, NameValueCollection postCollection)
        {
            string s;

            s=postCollection[HdnName];
            if (s!=null)
                PropData=s;
            if (PropData==null)
                PropData="";

            // A non-empty license message discards the posted document so content is not kept
            // while the license check is failing.
            if (LicenseMsg.Length > 0)  // can't save if in violation of license
                PropData = "";
            
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        /// <summary>
        /// Runs the license check, chooses a license message, then writes the script include, the
        /// canvas and, when ServerDataXfer is on, the hidden field and client glue script.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {
            bool RenderWarning = false;
            LicenseMsg = "";
			// CheckEval runs only when no check has succeeded since the last reset, and it is
			// always called with KeyProvided true here, so the key comes from TejKey.
			if (!LicenseChecked)
				CheckEval(true, PropTejLicenseNo, PropTejKey);

			// Reached when the key matched; for a server key the company name, license number and
			// counting results decide the warning text, checked in the order shown.
			if (!eval)
			{
				if (!IsServerLicense || exceeded || BadLicNbr || PropCompanyName.Length==0 || PropTejLicenseNo.Length==0)  // if not valid server license
					RenderWarning = true;
				
				if (PropCompanyName.Length == 0)
					LicenseMsg = "Error: Must provide the Company Name for the license using the CompanyName property.";
				else if (PropTejLicenseNo.Length == 0)
					LicenseMsg = "Error: Must provide the License Number for the license using the TerLicenseNo property as provided in your order delivery email.  The license number starts with a 'srab' or 'smo' prefix.";
				else if (!IsServerLicense)
					LicenseMsg="Error: Not a Valid Server License";
				else if (exceeded)
					LicenseMsg = "Error: Server License Count exhausted.";
                else if (BadLicNbr)
                    LicenseMsg = "Error: Invalid license number, a valid license number starts with a 'srab' or 'smo' prefix.";

				// Clearing both flags forces the next Render to repeat the whole key and count
				// check.
				LicenseChecked = false;
				eval = true;
			}

			else if (expired)
                LicenseMsg="Editor eval expired, editing disabled";


            output.WriteLine("<script src={0}></script>", dq(PropCodebase));

            // RenderBeginTag calls AddAttributesToRender, which rewrites PropData; the hidden
            // field below therefore receives the already-escaped data.
            RenderBeginTag(output);
            // Fallback text shown only by browsers that do not render the canvas element.
            output.WriteLine("Sorry, this browser does not support HTML 5.");
            RenderEndTag(output);
            
            if (ServerDataXfer)
            {
                // dq adds no escaping, so this value stays well-formed only because double quotes
                // in PropData were replaced earlier in AddAttributesToRender.
                output.WriteLine("<input type={0} name={1} id={2} value={3}/>\n",
                    dq("hidden"),dq(HdnName),dq(HdnName), dq(PropData));
                output.WriteLine("<script>");
                // TerInit comes from the Codebase script; ControlCreated is an optional page-level
                // callback invoked with the new editor object.
                output.WriteLine("   var "+TejName+"=TerInit('"+TejName+"');");
                output.WriteLine("   if (ControlCreated!=undefined) ControlCreated("+TejName+");");
                // The page must call Save plus the control id before the form submits; it copies
                // the editor content into the hidden field only when the editor reports a
                // modification, otherwise the rendered value is posted back unchanged.
                output.WriteLine("   function Save{0}() {1}",TejName,"{");
                output.WriteLine("     var hdn_tej=document.getElementById(\"{0}\");",HdnName);
                output.WriteLine("     if ("+TejName+".TerIsModified())");
                output.WriteLine("       hdn_tej.value="+TejName+".GetData();");
                output.WriteLine("   }");
                output.WriteLine("</script>\n");
            }
        }

        /// <summary>
        /// Writes the canvas attributes: id, size, tabindex, CSS style, one data- attribute per
        /// editor option, and finally the document itself.
        /// </summary>
        protected override void AddAttributesToRender(HtmlTextWriter output)
        {
            output.AddAttribute("id",TejName);
            output.AddAttribute("width",PropWidth.ToString());
            output.AddAttribute("height",PropHeight.ToString());
            output.AddAttribute("tabindex",PropTabIndex.ToString());

            string style="";
            // An empty Position omits position, left and top, so the canvas stays in normal flow;
            // for example, the defaults give position:absolute; left:100px; top:100px;.
            if (PropPosition!="")
            {
                style+=string.Format("position:{0}; left:{1}; top:{2}; ",PropPosition,
                    PropLeft.ToString()+"px",PropTop.ToString()+"px");
            }
            style+=string.Format("z-index:{0}; border:{1}; ",PropZOrder.ToString(),PropBorder);
            // The newline and indent in the attribute name only format the emitted markup across
            // lines.
            output.AddAttribute("\n    style",style);

            WritePropParam(output,"word-wrap",PropWordWrap);
            WritePropParam(output,"page-mode",PropPageMode);
            WritePropParam(output,"print-view-mode",PropPrintViewMode);
            WritePropParam(output,"fitted-view",PropFittedView);
            WritePropParam(output,"show-menu",PropShowMenu);
            WritePropParam(output,"show-status-bar",PropShowStatusBar);
            WritePropParam(output,"show-ruler",PropShowRuler);
            WritePropParam(output,"show-vert-ruler",PropShowVertRuler);
            WritePropParam(output,"show-tool-bar",PropShowToolBar);
            WritePropParam(output,"border-margin",PropBorderMargin);
            WritePropParam(output,"rtf-output",PropRTFOutput);
            // An expired evaluation forces read-only mode whatever ReadOnlyMode says.
            WritePropParam(output, "read-only-mode", expired||PropReadOnlyMode);
            WritePropParam(output,"vert-scroll-bar",PropVertScrollBar);
            WritePropParam(output,"horz-scroll-bar",PropHorzScrollBar);
            WritePropParam(output,"spell-time-dict-path",PropDictPath);

            // In an expired evaluation with a message, the document is replaced by a bold RTF line
            // holding that message; otherwise double quotes become the RTF hex escape \'22 so the
            // attribute and hidden field quoting is not broken.
            if (expired && LicenseMsg.Length > 0)
                PropData = @"{\rtf1 \b " + LicenseMsg + @"\b0}";
            else
                PropData = PropData.Replace("\"", @"\'22");
            // CRLF pairs are replaced before lone LF, otherwise the LF inside each CRLF would be
            // matched first and leave a stray carriage return.
            PropData = PropData.Replace("\r\n", @"\sscrlf ");
            PropData = PropData.Replace("\n", @"\sslf ");


            WritePropParam(output,"data",PropData);
        }

        protected override void OnPreRender(EventArgs ev)
        {
        }

        /// <summary>
        /// Wraps text in double quotes without escaping, so callers must pass text free of double
        /// quotes.
        /// </summary>
        internal string dq(string text)
        {
            return "\""+text+"\"";
        }
        internal string sq(string text)
        {
            return "\'"+text+"\'";
        }
        /// <summary>
        /// Every editor option becomes a data- attribute, with booleans spelled true or false.
        /// </summary>
        internal void WritePropParam(HtmlTextWriter output,string param,bool value)
        {
            output.AddAttribute("\n    data-"+param,value?"true":"false");
        }
        internal void WritePropParam(HtmlTextWriter output,string param,string value)
        {
            output.AddAttribute("\n    data-"+param,value);
        }

		/// <summary>
		/// Returns true when the key matches the expected pattern, clearing the eval and expired
		/// flags and, for server keys with a real license number, running the machine count.
		/// Otherwise it falls back to the registry evaluation clock and returns false.
		/// </summary>
		internal static bool CheckEval(bool KeyProvided, string nbr, string key)
		{
			bool EvalLicense = false;
			string evalky = "";

            // Once a key has been accepted, later calls return at once until Render re-arms eval.
            if (!eval)
                return true;

			// Each segment takes characters 1 to 5 of its source field, giving three
			// five-character groups joined by hyphens, 17 characters in total.
			evalky = evalky + ky1.Substring(1, 5) + "-";
			evalky = evalky + ky2.Substring(1, 5) + "-";
			evalky = evalky + ky3.Substring(1, 5);

			// Without a supplied key, the key is read from a file in one of two fixed locations; a
			// key read this way is not subject to the server-license letter test below.
			if (! KeyProvided)  // license key not in code, check other places
			{
				string fn="k:\\teh\\key.txt";
				bool fe=false;
				if (File.Exists(fn))
					fe=true;
				else
				{
					fn="key_teh27.txt";
                    if (File.Exists(fn))
						fe=true;
				}
					
				if (fe)
				{
					StreamReader sr=null;
					if ((sr = new StreamReader(fn))!=null)
					{
						key=sr.ReadToEnd();
						sr.Close();
						// Extra text such as a trailing newline is cut to the pattern length.
						if (key.Length > evalky.Length)
							key=key.Substring(0,evalky.Length);
						EvalLicense=true;
					}
				}
			}

			IsServerLicense = true;

			// The comparison skips character positions 4 and 10 and anything from 16 on; those
			// positions carry the license type and seat tier read later. A key shorter than 17
			// characters goes straight to the evaluation path.
			if (key.Length >= evalky.Length)
			{
				if (key.Substring(0, 4) == evalky.Substring(0, 4))
				{
					if (key.Substring(5, 5) == evalky.Substring(5, 5))
					{
						if (key.Substring(11, 5) == evalky.Substring(11, 5))
						{
							// For a key from TejKey, position 4 must be S to count as a server
							// license; any other letter leaves IsServerLicense false, and Render
							// then warns.
							if (!EvalLicense)
								if (key.Substring(4, 1) != "S")
									IsServerLicense = false;
							eval = false;
                            expired = false;
							LicenseChecked = true;
							LicenseCount = -1;
                            exceeded = false;
                            BadLicNbr = false;

							// The literal donthave as the license number skips machine counting
							// entirely.
							if (nbr != "donthave" && IsServerLicense)
							{
								CheckLicenseCount("Teh27", nbr, key);
							}

							return true;
						}
					}
				}
			}
			// The evaluation start date is stored as DateTime ticks under the current user's
			// registry hive.
			string regKey = "Software\\CalvoTia\\Teh24\\Eval";
            Microsoft.Win32.RegistryKey baseReg = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey evalReg = null;
            object objVal = null;
            DateTime InstallationDate = DateTime.Now;

            try
            {
                evalReg = baseReg.OpenSubKey(regKey, true);
                objVal = evalReg.GetValue("Date");
                // A missing key or value throws here and is caught; the null checks below then
                // create the value with today's ticks. An unparsable value leaves InstallationDate
                // at now, which counts as zero days used.
                InstallationDate = new DateTime(Convert.ToInt64(objVal.ToString()));
            }
            catch (Exception){ }

            if (evalReg == null || objVal == null)
            {
                try
                {
                    evalReg = baseReg.CreateSubKey(regKey);
                    InstallationDate = DateTime.Today;
                    evalReg.SetValue("Date", InstallationDate.Ticks);
                }
                catch (Exception) { }
            }
            if (evalReg != null)
                evalReg.Close();
            // For example, a start date 10 days ago gives 5 days remaining; at 15 or more days
            // used, remaining is zero or less and expired becomes true.
            EvalDaysUsed = (DateTime.Today - InstallationDate).Days;
            EvalDaysRemaining = 15 - EvalDaysUsed;
            expired = (EvalDaysRemaining <= 0);

			return false;
		}
		/// <summary>
		/// Validates the license number, derives the allowed machine count from the key, gathers
		/// this machine's network address and the remote host details, then hands off to
		/// CheckLicenseCount2. Many failure paths return true with LicenseCount -1, which turns
		/// enforcement off.
		/// </summary>
		internal static bool CheckLicenseCount (string product, string nbr, string key)
		{
			int i;
            string evalky="";
			exceeded = false;
            BadLicNbr = false;

			LicenseCount = -1;
			LicenseFile = "";
			LicenseWord = "";
			LicenseHost = "";
			MacAddr = "";

			// Only keys with S at position 4 are counted.
			if (key.Substring(4, 1) != "S")
				return true;

			// A matching local record written today by LocalLicCheck skips the online count.
			if (LocalLicCheck(true))
				return true;
								
			// Character 10 of the key picks the seat tier; U and Z skip counting.
			evalky = key.Substring(10, 1);
			if (evalky == "U" || evalky == "Z")
				return true;

			if (evalky == "1")
				LicenseCount = 1;
			else if (evalky == "A")
				LicenseCount = 5;
			else if (evalky == "B")
				LicenseCount = 10;
			else if (evalky == "C")
				LicenseCount = 20;
			else if (evalky == "D")
				LicenseCount = 50;
			else if (evalky == "E")
				LicenseCount = 100;
			else 
				LicenseCount = 1;

			// Two seats are added on top of the tier, so tier B allows 10 plus 2, that is 12
			// machines.
			LicenseCount += 2;    // developer, plus test license can't be counted

			// The company name is cut to 10 characters and every character outside A-Z, a-z and
			// 0-9 becomes a hyphen; for example Acme & Co. becomes Acme---Co-. This overwrites the
			// static value that the CompanyName property returns.
			if (PropCompanyName.Length > 10)
			    PropCompanyName = PropCompanyName.Substring (0, 10);
															
			i = 0;
			while (i < PropCompanyName.Length)
			{
				char c;
				c = PropCompanyName[i];
				if (c < 'a' || c > 'z')
					if (c < 'A' || c > 'Z')
						if (c < '0' || c > '9')
							PropCompanyName = PropCompanyName.Replace(c, '-');
				i++;
			}


            // A license number must start with srab or smo and contain a hyphen, or BadLicNbr is
            // set and Render shows the invalid number message.
            if ((!nbr.StartsWith("srab")) && (!nbr.StartsWith("smo")))
            {
                BadLicNbr = true;
                return false;
            }

			if (nbr.IndexOf("-") < 0)
			{
                BadLicNbr = true;
				return false;
			}

            // For srab numbers the five characters after the prefix must parse as an integer from
            // 30000 to 75000; for example srab41234-x passes, while srab2999x fails to parse.
            if (nbr.StartsWith("srab"))
            {
                int 
                    nbrval = 0;
                try
                {
                    string snbr = nbr.Substring(4, 5);
                    nbrval = Convert.ToInt32(snbr);
                }
                catch
                {
                    BadLicNbr = true;
                    return false;
                }
                if (nbrval < 30000 || nbrval > 75000)
                {
                    BadLicNbr = true;
                    return false;
                }
            }

			// The remote list is named from the license number, sanitized company name and
			// product, so each license has its own file.
			LicenseFile = nbr + "_" + PropCompanyName + "_" + product + ".htm";


			MacAddr = "";

			try
			{
				if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
				{
					LicenseCount = -1;	// exclude enforcement if no network
					return true;
				}

				System.Net.NetworkInformation.NetworkInterface[] nc = 
					System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
				if (nc==null || nc.Length==0)
				{
					LicenseCount = -1;	// exclude enforcement if no network
					return true;
				}

				// Only the first interface returned is used to identify the machine.
				MacAddr = nc[0].GetPhysicalAddress().ToString();

				// The address string is rotated by five characters, so ABCDEFGHIJKL becomes
				// FGHIJKLABCDE; the list stores addresses in this rotated form.
				if (MacAddr.Length > 5)
					MacAddr = MacAddr.Substring(5)+MacAddr.Substring(0,5);
			}
			catch (Exception )
			{
				LicenseCount = -1;		// exclude enforcement if error getting the mac address
				return true;
			}

			System.Net.WebClient wc1=new System.Net.WebClient();
			byte[] b83;

			try
			{
				b83 = wc1.DownloadData ("http://licensing.example/word.htm");
			}
			catch(Exception)
			{
				LicenseCount = -1;
				return true;
			}
            wc1.Dispose();
			
			System.Text.UTF8Encoding enc=new System.Text.UTF8Encoding();

			// Only the first line, up to the first carriage return, of each downloaded text is
			// kept.
			LicenseWord=enc.GetString (b83);
			i = LicenseWord.IndexOf('\r');
            if (i>0)
			    LicenseWord = LicenseWord.Substring (0, i);

			System.Net.WebClient wc=new System.Net.WebClient();
			byte[] b;
			
			try
			{
			 	b = wc.DownloadData ("http://licensing.example/host.htm");
			}
			catch(Exception)
			{
				LicenseCount = -1;
				return true;
            }

            wc.Dispose();
		
			LicenseHost=enc.GetString (b);
			i=LicenseHost.IndexOf('\r');
            if (i>0)
			    LicenseHost = LicenseHost.Substring (0, i);
			
			return CheckLicenseCount2();
		}

		/// <summary>
		/// Downloads this license's machine list, keeps only current entries from other machines,
		/// decides whether the seat limit is reached, and otherwise rewrites the list with this
		/// machine's entry dated today.
		/// </summary>
		internal static bool CheckLicenseCount2()
		{			
			string servername;
			string ss;
			byte[] b;
			string evanecido;
			char com=',';
			int tmax=2;
			int i;

			exceeded = false;

			if (LicenseCount < 0)
				return true;
	
			DateTime dt=DateTime.Today;
			// Dates in yyyyMMdd form compare correctly as strings, which the expiry test below
			// relies on.
			evanecido = dt.ToString ("yyyyMMdd");

			servername = "http://licensing.example/license/" + LicenseFile;
			string[] ip=null;

			bool success=true;
			b=null;			
       		System.Net.WebClient wc=new System.Net.WebClient();
            try
            {
                b = wc.DownloadData(servername);    
            }
			catch(Exception)
			{
				// A failed download is treated as an empty list, so this machine is then added as
				// the only entry.
				success=false;
            }
            wc.Dispose();

			string s1="";
			if (success && b!=null && b.Length>0)
			{
				char[] c=new char[b.Length];
				// Each byte becomes one character with no text decoding, matching the
				// byte-per-character writing below.
				for (i=0;i<b.Length;i++) c[i]=(char)b[i];
				s1=new string(c);
				s1=s1.Replace("<div>","");
				s1=s1.Replace("</div>","");

                char[] sep = new char[] { '\r', '\n' };
				ip=s1.Split(sep,StringSplitOptions.RemoveEmptyEntries);
            }

			int net_computer=0;
			if (ip != null && ip.Length>0)
			{
				net_computer=ip.Length;

                char[] s3;
                s3=new char[]{com};
				for (i=0;i<ip.Length;i++)
				{
					string[] parse3 = ip[i].Split(s3);
					if (parse3!=null && parse3.Length >0)
					{
						ss = parse3[0];
						// An entry is dropped when it is this machine, lacks exactly one
						// comma-separated date, or is dated before today; dropped entries are
						// blanked so the rebuild skips them.
						if (ss == MacAddr || parse3.Length!=tmax || string.Compare(parse3[1],evanecido)<0)
						{
							ip[i] = "";
							net_computer--;
						}
					}
				}
			}


			// Other current machines at or above the limit mark the count as exceeded; for
			// example, with a limit of 12, twelve other current entries exceed it.
			if (net_computer >= LicenseCount)
			{
				exceeded = true;
				return false;
			}

			string scrlf = '\r'.ToString()+'\n'.ToString();
            s1="";
			if (ip != null)
			{
				for (i=0;i<ip.Length;i++)
				{
					if (ip[i] != "")
					{
						if (s1.Length > 0)
							s1 += scrlf;
						s1 = s1 + "<div>" + ip[i] + "</div>";
					}
				}
			}

			if (s1.Length > 0)
				s1 += scrlf;
			// This machine is appended as rotated address, comma, today's date, each entry wrapped
			// in a div and separated by CRLF.
			s1 = s1 + "<div>" +MacAddr + com.ToString() +evanecido+ "</div>";

			b = new byte[s1.Length];
			// Casting keeps only the low byte of each character, so the text is expected to be
			// ASCII.
			for (i=0;i<s1.Length;i++)
				b[i] = (byte)(s1[i]);
			
            try
            {
    			// The rebuilt list replaces the remote file over FTP on the downloaded host; any
    			// upload failure is ignored and the check still succeeds.
    			System.Net.FtpWebRequest FTP=(System.Net.FtpWebRequest)System.Net.WebRequest.Create(
					"ftp://" + LicenseHost + "/license/" + LicenseFile);
				FTP.Method = "STOR";
				FTP.Credentials = new System.Net.NetworkCredential ("FTP_USER_PLACEHOLDER", LicenseWord + LicenseWord + 'b');
				FTP.UsePassive=true;
				FTP.UseBinary=true;
				FTP.KeepAlive=false;
				
				Stream os = FTP.GetRequestStream();
				os.Write (b,0,b.Length);
				os.Close();
			}
			catch (Exception)
			{
			}
			
			LicensePulseDate = DateTime.Today;

			// Records today's stamp locally so later checks today can skip the network.
			LocalLicCheck(false);
			return true;
		}
		
		/// <summary>
		/// Status codes, by precedence: 4 expired evaluation, 1 evaluation, 2 bad license number, 3
		/// seat count exceeded, 0 valid. Because Render resets eval after each licensed render, the
		/// result depends on when this is called.
		/// </summary>
		public static int TerGetLicenseStatus()
		{
            if (eval)  // eval status
            {
                if (expired)
                    return 4; // expired eval
                else
                    return 1;
            }

			if (BadLicNbr)
				return 2;		// bad license number

			if (exceeded)
				return 3;			// license count exceeded

			return 0;				// license valid
		}

		/// <summary>
		/// With check true, reports whether the local file holds today's stamp; with check false,
		/// writes today's stamp. With no local file path set, it reports no record.
		/// </summary>
		internal static bool LocalLicCheck(bool check)
		{
			if (PropLocalLicFile == "")
				return false;

			int i, mo, da;
			int yr = DateTime.Today.Year;
			mo = DateTime.Today.Month;
			da = DateTime.Today.Day;
			// The stamp packs the year into the high bits, the month into bits 8 to 15 and the day
			// into the low byte, plus a fixed offset, so it changes each day and a stored value
			// matches only on the day it was written.
			int td = (yr << 16) + (mo << 8) + da + 1492;
			
			
			if (check)
			{
				BinaryReader br = null;
				
				try
				{
					FileStream fs = new FileStream(PropLocalLicFile, FileMode.Open, FileAccess.Read);
					if ((br = new BinaryReader(fs))!=null)
					{
						i=br.ReadInt32();
						br.Close();
						// Only the first 32-bit integer is read; a missing or short file throws
						// and is reported as no match.
						return (i==td);
					}
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}					
			}
			else
			{
				BinaryWriter bw = null;
				try
				{
					FileStream fs = new FileStream(PropLocalLicFile, FileMode.Create, FileAccess.Write);
					if ((bw = new BinaryWriter(fs))!=null)
					{
						bw.Write(td);
						bw.Close();
					}
				}
				catch (Exception)
				{
				}
				// Write failures are swallowed; the return value is not used by its caller.
				return true;
			}
		}
    }
}
