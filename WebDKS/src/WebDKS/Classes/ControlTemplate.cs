using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.ApplicationBlocks.Data;
using System.Reflection;
using Infragistics.WebUI.WebDataInput;
using Infragistics.WebUI.WebSchedule;

namespace WebDKS
{
	/// <summary>
	/// Определение класса управляющего элемента формы
	/// </summary>
	[Serializable]
	public class ControlTemplate
	{
		/// <summary>
		/// Атрибут ASPTYPE
		/// </summary>
		public readonly string _aspType;
		/// <summary>
		/// Атрибут OBJ_CODE
		/// </summary>
		public readonly string _objCode;
		/// <summary>
		/// Атрибут CLASS_NAME
		/// </summary>
		public readonly string _className;
		/// <summary>
		/// Атрибут ATTRIBUTES
		/// </summary>
		public readonly string _attributes;
		/// <summary>
		/// Атрибут TITLE
		/// </summary>
		public readonly string _title;		
		/// <summary>
		/// Атрибут LABEL_ATTRIBUTES
		/// </summary>
		public readonly string _labelAttribs;
		/// <summary>
		/// Атрибут DICTIONARY
		/// </summary>
		public readonly string _dictionary;
		/// <summary>
		/// Атрибут FIELD_ALIAS
		/// </summary>
		public readonly string _fieldAlias;
		/// <summary>
		/// Атрибут FIELD_DATA
		/// </summary>
		public readonly string _fieldData;
		/// <summary>
		/// Атрибут FIELD_KEY
		/// </summary>
		public readonly string _fieldKey;
		/// <summary>
		/// Атрибут AUTO_FILL_VALUE
		/// </summary>
		public readonly string _autoFillValue;
		/// <summary>
		/// Атрибут AUTO_FILL_CONTEXT
		/// </summary>
		public readonly string _autoFillContext;
		/// <summary>
		/// Атрибут DICTIONARY_ADD_PARAMETERS
		/// </summary>
		public readonly string _dictionaryAddParametr;
		/// <summary>
		/// Атрибут DICTIONARY_FIELDS_LIST
		/// </summary>
		public readonly string _dictionary_fields_list;
		/// <summary>
		/// Ссылка на датасет с данными
		/// </summary>
		private readonly DataTable dtValues;
		
		/// <summary>
		/// Скрипт для установки зависимостей между контролами
		/// </summary>
		public string jsAction;

		/// <summary>
		/// Пользовательский элемент управления
		/// </summary>
		[NonSerialized]
		private System.Web.UI.Control thisControl;

		/// <summary>
		/// Проверяем, создан ли класс
		/// </summary>
		public System.Web.UI.Control ThisControl
		{
			// thisControl is not serialized, so after deserialization, and before Draw, this
			// getter throws. Code that must tolerate a missing control tests the field instead.
			get
			{
				if ( thisControl == null ) 
				{
					throw new Exception( 
						String.Format("Элемент управления <b>{0}-{1}</b> не найден на форме", this._objCode, this._title ) );
				}
				return thisControl;
			}
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		public ControlTemplate( DataRow dr, DataTable dtValues )
		{
			// All reads and writes go to row 0 of this shared table; the setters add that row when
			// the table is empty.
			this.dtValues = dtValues;

			// These codes are lower-cased here, so later comparisons against them use lower-case
			// literals.
			this._aspType = dr[ "ASPTYPE" ].ToString().Trim().ToLower();
			this._objCode = dr[ "OBJ_CODE" ].ToString().Trim().ToLower();
			this._className = dr[ "CLASS_NAME" ].ToString().Trim().ToLower();
			this._attributes = dr[ "ATTRIBUTES" ].ToString().Trim();
			this._title = dr[ "TITLE" ].ToString().Trim();
			this._labelAttribs = dr[ "LABEL_ATTRIBUTES" ].ToString().Trim();
			this._dictionary = dr[ "DICTIONARY" ].ToString().Trim();
			this._fieldAlias = dr[ "FIELD_ALIAS" ].ToString().Trim();
			this._fieldData = dr[ "FIELD_DATA" ].ToString().Trim();
			this._fieldKey = dr[ "FIELD_KEY" ].ToString().Trim();
			this._autoFillValue = dr[ "AUTO_FILL_VALUE" ].ToString().Trim().ToLower();
			this._autoFillContext = dr[ "AUTO_FILL_CONTEXT" ].ToString().Trim().ToLower();
			this._dictionaryAddParametr = dr[ "DICTIONARY_ADD_PARAMETERS" ].ToString().Trim().ToLower();
			// Not trimmed or lower-cased, because it is used as a column name or as a
			// "textField,valueField" pair.
			this._dictionary_fields_list = dr[ "DICTIONARY_FIELDS_LIST" ].ToString();
		}

		/// <summary>
		/// Возвращает тип объекта управляющего элемента
		/// </summary>
		public Type CustomControlType
		{
			get
			{
				if ( Utils.IsStringEmpty(  _aspType ) )
				{
					throw new Exception( "Не прописан ASPTYPE для " + _objCode );
				}

				// An empty or unknown ASPTYPE throws, which aborts Draw.
				switch ( _aspType  )
				{
					case "textbox" : return typeof( TextBox );
					case "webtextbox" : return typeof( WebTextEdit );
					case "webtextedit" : return typeof( WebTextEdit );
					case "checkbox" : return typeof( CheckBox );
					case "dropdownlist" : return typeof( DropDownList );
					case "webdatechooser" : return typeof( WebDateChooser );
					case "gridcolumn" : return typeof( Infragistics.WebUI.UltraWebGrid.UltraGridColumn );
					case "button" : return typeof( Button );
					case "imagebutton" : return typeof( ImageButton );
					case "label" : return typeof( Label );
					case "hiddencontrol" : return typeof( HtmlInputHidden );
					case "htmlinputhidden" : return typeof( HtmlInputHidden );
					case "webnumericedit" : return typeof( WebNumericEdit );
				}
				throw new Exception( "Не найден ASPTYPE для " + _objCode );
			}
		}

		/// <summary>
		/// Рисует надпись контрола
		/// </summary>
		/// <param name="placeHolder"></param>
		private void DrawLabel( WebControl placeHolder )
		{
			// No caption is drawn unless the label attributes parse to at least one pair.
			if ( _labelAttribs == null || _labelAttribs.Length == 0 )
				return;

			Hashtable ht = this.ParseControlAttrs( _labelAttribs );
			if ( ht == null || ht.Count == 0 )
				return;

			Utils.CreateLabel( "", _title, ht, placeHolder.Controls );
		}
		/// <summary>
		/// Рисует управляющий элемент
		/// </summary>
		public void Draw( WebControl placeHolder )
		{
			// The label goes in before the control, so it renders first.
			DrawLabel( placeHolder );
	
			// The control must exist before SetControlAttrs, which sets its ID through
			// ThisControl.
			this.thisControl = Activator.CreateInstance( CustomControlType ) as System.Web.UI.Control;
			SetControlAttrs();
			
			if( thisControl is Label )
			{
				(this.thisControl as Label).Style["font-size"] = "16px";
				(this.thisControl as Label).Style["FONT-FAMILY"] = "Medium";
			}

			if ( this.thisControl != null ) 
			{
				placeHolder.Controls.Add( this.ThisControl );
				// The "<code>_h" hidden field is a sibling of the dropdown. The FormValue getter
				// reads the dropdown value from it, so it must be created here.
				if( this.thisControl.GetType().ToString().ToLower().IndexOf("dropdown") != -1 )
				{
					//Для дропдаунов для хранения кода значения создадим скрытый контрол
					HtmlInputHidden hih = new HtmlInputHidden();
					hih.ID = this._objCode + "_h";
					this.thisControl.Parent.Controls.Add( hih );
				}
			}
			
			//Для контрола с дополнительными параметрами словаря создадим скрытый
			if(!Utils.IsStringEmpty(this._dictionaryAddParametr))
			{
				HtmlInputHidden hih = new HtmlInputHidden();
				// A "<code>_dap" hidden field for the extra dictionary parameters, placed next to
				// the control.
				hih.ID = this._objCode + "_dap";
				this.thisControl.Parent.Controls.Add( hih );
			}
		}

		/// <summary>
		/// Устанавливает атрибуты для контрола и отрисовывает его
		/// </summary>
		private void SetControlAttrs()
		{
			// The ID is set before the early returns, so a control without attributes still gets
			// it.
			ThisControl.ID  = this._objCode;
			if ( Utils.IsStringEmpty(  this._attributes ) ) 
				return;

			if ( this.thisControl == null ) 
				return;

			Hashtable ht = this.ParseControlAttrs( this._attributes );
			if ( Utils.IsStringEmpty( ht ) ) 
				return;

			if( this.ThisControl is WebControl )
			{
				// Style and onclick go straight to HTML attributes. WebControl.Style has no setter
				// and there is no onclick property, so the loop below skips both keys.
				if ( ht.ContainsKey( "Style" ) )
				{
					((WebControl)this.ThisControl).Attributes["style"] = ht[ "Style" ] as string;
				}
				if ( ht.ContainsKey( "onclick" ) )
				{
					((WebControl)this.ThisControl).Attributes.Add( "onclick", ht[ "onclick" ] as string );
				}
			}
			// These run only when the attributes parsed to a non-empty set. A control with no
			// ATTRIBUTES gets no HideEnterKey, dictionary button or change script.
			SetHideEnterKey();
			PutEllipsis();
			BindScripts();
			
			foreach ( DictionaryEntry de in ht )
			{
				string value = de.Value as string;
				string key = de.Key as string;

				if ( Utils.IsStringEmpty( value ) || Utils.IsStringEmpty( key ) ) 
					continue;

				// Tries the exact name first, then a case-insensitive match over all public
				// properties.
				PropertyInfo pi = this.ThisControl.GetType().GetProperty(  key  );
				if ( pi == null ) 
				{
					PropertyInfo[] pis = this.ThisControl.GetType().GetProperties();
					foreach( PropertyInfo piIn in pis )
					{
						if ( String.Compare( piIn.Name, key, true ) == 0 )
						{
							pi = piIn;
							break;
						}
					}
				}

				if ( pi == null || pi.CanWrite == false ) 
					continue;

				// Получаем тип свойства
				Type propType = pi.PropertyType;

				// Проеобразуем тип и устанавливаем его значения
				if ( propType == typeof( System.Web.UI.WebControls.TextBoxMode ) )
				{
					// Only the types below are converted; a property of any other type is left
					// unset. Enum names are case-sensitive, and a value that fails to convert
					// throws out of Draw.
					pi.SetValue( ThisControl, Enum.Parse( typeof ( System.Web.UI.WebControls.TextBoxMode ), value, false ), null );
				}

				if ( propType == typeof( System.Web.UI.WebControls.BorderStyle ) )
				{
					pi.SetValue( ThisControl, Enum.Parse( typeof ( System.Web.UI.WebControls.BorderStyle ), value, false ), null );
				}
	
				if ( propType == typeof( System.Web.UI.WebControls.Unit ) )
				{
					pi.SetValue( ThisControl, new System.Web.UI.WebControls.Unit( value ), null );
				}

				if ( propType == typeof( Color ) )
				{
					pi.SetValue( ThisControl, Color.FromName( value ), null );
				}

				if ( propType == typeof( int ) ) 
				{
					pi.SetValue( ThisControl, Convert.ToInt32( value ), null );
				}

				if ( propType == typeof( short ) ) 
				{
					pi.SetValue( ThisControl, Convert.ToInt16( value ), null );
				}

				if ( propType == typeof( string ) )
				{
					pi.SetValue( ThisControl, value, null );
				}

				if ( propType == typeof( bool ) )
				{
					pi.SetValue( ThisControl, Convert.ToBoolean( value ), null );
				}
			}
		}

		/// <summary>
		/// Ставит атрибут HideEnterKey (скрывать клик по клавише Enter) для некоторых
		/// контролов
		/// </summary>
		private void SetHideEnterKey()
		{
			// Set both as a property, when the control has one, and as an HTML attribute on web
			// controls.
			PropertyInfo pi = this.ThisControl.GetType().GetProperty(  "HideEnterKey"  );
			if( pi != null )
			{
				pi.SetValue( ThisControl, true, null );
			}

			if ( ThisControl is WebControl )
			{
				((WebControl)ThisControl).Attributes.Add("HideEnterKey", "true");
			}
		}

		/// <summary>
		/// Привязывает события на контролах
		/// </summary>
		private void BindScripts()
		{
			// Only whether jsAction is null matters here; its text is not used.
			if ( jsAction == null )
				return;

			if ( ThisControl is WebControl )
			{
				if ( ThisControl is DropDownList ) 
				{
					((WebControl)ThisControl).Attributes.Add("onchange", "doDisableControls()");
				}
				if(ThisControl is CheckBox)
				{
					((WebControl)ThisControl).Attributes.Add("onclick", "doDisableControls()");
				}
				if (ThisControl is RadioButtonList)
				{
					((WebControl)ThisControl).Attributes.Add("onclick", "doDisableControls()");
				}
			}
		}

		/// <summary>
		/// Парсит строку атрибутов и возвращает хэш параметров
		/// </summary>
		public Hashtable ParseControlAttrs( string attrsString )
		{
			// Input is one key=value per line. Quotes are removed, and "_eq_" in a value stands
			// for "=": onclick=f(a_eq_1) gives f(a=1). Empty input gives null.
			if ( attrsString == null || attrsString.Length == 0 )
			{
				return null;
			}

			// Хэш содержит пары: ключ - значение атрибута 
			Hashtable ht = new Hashtable();

			try 
			{
				// Сначала разобъем строку на строки определяющие атрибуты
				string[] lines = attrsString.Split( "\r\n".ToCharArray() ); 

				// Теперь пробежим по строкам, атрибутов и распарсим их
				foreach ( string line in lines )
				{
					// Уберем пробелы в строке атрибута и превратим "Strings" в Strings
					string line2 = line.Trim().Replace( "\"", "" );

					// Если строка атрибута после обрезки кавычек и пробелов
					// стала пустой, пропустим этот атрибут
					if ( line2.Length == 0 )
					{
						line2 = null;
						continue;
					}

					// Разделим строку атрибута на ключ-значение 
					// относительно "=" знака
					string[] tokens = line2.Split( '=' );

					// Если получилось другое число строк ошибка...
					if ( tokens.Length != 2 )
					{
						// Any line without exactly one '=' rejects the whole string and returns
						// null.
						tokens = null;
						line2 = null;
						return null;
					}

					// Уберем лишние пробелы в ключе и значении
					tokens[ 0 ] = tokens[ 0 ].Trim();
					tokens[ 1 ] = tokens[ 1 ].Trim();
					// Known keys are recased so the ContainsKey checks and property lookups find
					// them whatever the input case.
					if ( String.Compare( tokens[ 0 ], "tabindex", true ) == 0 )
					{
						tokens[ 0 ] = "TabIndex";
					}

					if ( String.Compare( tokens[ 0 ], "width", true ) == 0 )
					{
						tokens[ 0 ] = "Width";
					}

					if ( String.Compare( tokens[ 0 ], "height", true ) == 0 )
					{
						tokens[ 0 ] = "Height";
					}

					if ( String.Compare( tokens[ 0 ], "hideenterkey", true ) == 0 )
					{
						tokens[ 0 ] = "HideEnterKey";
					}

					if ( String.Compare( tokens[ 0 ], "readonly", true ) == 0 )
					{
						tokens[ 0 ] = "ReadOnly";
					}

					if ( String.Compare( tokens[ 0 ], "style", true ) == 0 )
					{
						tokens[ 0 ] = "Style";
					}
					
					// A key given twice throws from Add; the catch adds the attribute text to
					// HelpLink and rethrows.
					ht.Add( tokens[ 0 ], tokens[ 1 ].Replace( "_eq_", "=" ) );
				}
				// Width is put in front of Style because Style is written raw to the style
				// attribute: Width=100px with Style=color:red gives "Width: 100px; color:red".
				if(ht.ContainsKey("Width") && ht.ContainsKey("Style"))
				{
					string width = (string)ht["Width"];
					string style = "Width: " + width + "; " + (string)ht["Style"];
					ht["Style"] = style;
				}
				// вернем хэш с атрибутами
				return ht;
			}
			catch( Exception ex )
			{
				// HelpLink collects HTML messages, and callers up the chain append their own.
				ex.HelpLink += string.Format("<br>Неверно заданы атрибуты контрола <b>{1}</b> для отображения <b>{0}</b>...",attrsString, this._objCode );
				throw ex;
			}
		}

		/// <summary>
		/// Заполняет выпадающий список данными - значениями из словаря
		/// </summary>
		private void FillDDL()
		{
			// Надо, чтобы форма была выпадающим списком
			DropDownList ddl = this.ThisControl as DropDownList;
			if ( ddl == null ) 
				return;

			DataSet ds = null;
			ListItemCollection itemsCol = null;

			// Если в словаре задано значение # (этот код), то расчитываем
			// его непосредственно из строки словаря. Если так не задано
			// значит заполняем выпадащий список, получая данные из словаря
			if ( _dictionary.IndexOf( "#" ) != -1 )
			{
				// Пробежим по строке и создадим новый пункт списка элементов
				// в формате TEXT#VALUE
				itemsCol = new ListItemCollection();
				// Inline list of Text#Value items joined by @, such as A#1@B#2; pieces without
				// exactly one # are skipped. Without #, items come from Utils.GetDictionary, keyed
				// by the control code.
				string[] items = _dictionary.Split( "@".ToCharArray() );
				foreach ( string item in items )
				{
					// Получим пару text-value для пункта ВпС
					string[] tokens = item.Split( '#' );
					if ( tokens.Length == 2 )
					{
						itemsCol.Add( new ListItem( tokens[ 0 ].Trim().Replace( "\"", "" ), tokens[ 1 ].Trim().Replace( "\"", "" ) ) );
					}
				}
			}
			else
			// Получим данные из словаря
			if(_dictionary != "")
			{
				ds = Utils.GetDictionary( this._objCode );
			}
							
			// Если пункты получены из строки словаря, то 
			// проставим их в DropDown
			if ( itemsCol != null )
			{
				// Если все значения запралшиваются, то
				// Заполняем дропдаун не фильтруя элементы
				foreach(ListItem li in itemsCol)
				{
					#region Фильтруем ограничения
					// With a field list set, the inline values are bit flags filtered by a mask
					// read from row 0. Mask 3 keeps value 5 as 4 (5 & ~3) and drops value 4. If
					// the mask cannot be read it stays 0 and every item is dropped; a non-numeric
					// item value throws.
					if( _dictionary_fields_list != "" )
					{
						//Проверяем, не пуст ли словарь вообще
						int mask = 0;
						//Проверим, инициализирован ли список
						try
						{
							//Если список не пуст, то проверяем наличие свойства
							if(dtValues.Rows.Count != 0)
							{
								mask = System.Convert.ToInt32(dtValues.Rows[0][_dictionary_fields_list]);
							}
						}
						catch(Exception ex)
						{
							Utils.TraceEx(ex.Message);
						}

						//Если ограничения есть 
						if( (System.Convert.ToInt32( li.Value ) & mask) > 0) 
						{							
							//Вычитываем его из информационного поля записи
							li.Value = (System.Convert.ToInt32( li.Value ) & ~mask).ToString();
						}
						else //Пропускаем ненужное значение в списке
						{
							continue;
						}
					}
					#endregion //Фильтруем ограничения

					//Добавляем элемент в список.
					ListItem li2 = new ListItem( li.Text, li.Value );									
					ddl.Items.Add( li2 );
				}
			}
			else // иначе будем вычитывать из таблицы словаря
				// заполняем ListBox такие строки словаря, которые удовлетворяют критериям
				if ( ds != null && ds.Tables.Count != 0 )
				{
					ddl.DataSource = ds.Tables[0];

					// Table-bound lists need the field list as "textField,valueField"; without a
					// comma this throws.
					string[] tf = _dictionary_fields_list.Split( ',' );
					ddl.DataTextField = tf[ 0 ];
					ddl.DataValueField = tf[ 1 ];

					ddl.DataBind();
				}

		}

		/// <summary>
		/// Заполняет управляющий элемент данными
		/// </summary>
		public void Fill()
		{
			//Устанавливаем новые значения контролам
			this.FormText = this.DBText;
			// Text goes first: the FormText setter fills a dropdown's items, which the FormValue
			// setter then selects by value.
			this.FormValue = this.DBValue;
		}

		/// <summary>
		/// Прорисовывает кнопку вызова словаря
		/// </summary>
		private void PutEllipsis()
		{  			
			if ( ThisControl is WebTextEdit && !Utils.IsStringEmpty( _dictionary ) )
			{				
				(ThisControl as WebTextEdit).ButtonsAppearance.CustomButtonDisplay = ButtonDisplay.OnLeft;
				(ThisControl as WebTextEdit).ButtonsAppearance.CustomButtonImageUrl = "ig_edit_ellipses.gif";
				(ThisControl as WebTextEdit).JavaScriptFileName = "ks_scripts/ig/ig_edit.js";
				(ThisControl as WebTextEdit).JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
				(ThisControl as WebTextEdit).ImageDirectory = "ks_images/";
				(ThisControl as WebTextEdit).ClientSideEvents.CustomButtonPress = "CallDictionaryOnClickControl";
			}

			// для календаря
			if ( ThisControl is WebDateChooser  )
			{
				(ThisControl as WebDateChooser).CalendarJavaScriptFileName = "ks_scripts/ig/ig_calendar.js";
				(ThisControl as WebDateChooser).ImageDirectory = "ks_images/ig/";
				(ThisControl as WebDateChooser).JavaScriptFileName = "ks_scripts/ig/ig_webdropdown.js";
				(ThisControl as WebDateChooser).JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
			}
			
			// for number edit
			if ( ThisControl is WebNumericEdit )
			{
				(ThisControl as WebNumericEdit).ImageDirectory = "ks_images/ig/";
				(ThisControl as WebNumericEdit).JavaScriptFileName = "ks_scripts/ig/ig_edit.js";
				(ThisControl as WebNumericEdit).JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
				(ThisControl as WebNumericEdit).SpinButtons.Display = ButtonDisplay.OnLeft;
			}
		}

		/// <summary>
		/// Пишет строку форматную строку с данными для контрола 
		/// </summary>
		public string FormText
		{
			get
			{
                
				// The checks below are not exclusive and the last matching one wins, which is why
				// the WebTextEdit check excludes WebNumericEdit.
				string formText = "";
				try
				{
					// Если контрол - выпадающий список или чекбокс,
					// то возвращаем formText
					if ( ThisControl is DropDownList )
					{
						if(((DropDownList)ThisControl).SelectedItem != null)
							formText = ((DropDownList)ThisControl).SelectedItem.Text;
					}

					if ( ThisControl is CheckBox )
					{
						formText = ((CheckBox)ThisControl).Checked ? "1" : "0";
					}
	
					if ( ThisControl is TextBox )
					{
						formText = ((TextBox)ThisControl).Text;
					}

					if ( ThisControl is Label )
					{
						formText = ((Label)ThisControl).Text;
					}

					if ( ThisControl is WebTextEdit && !(ThisControl is WebNumericEdit) )
					{
						formText = ((WebTextEdit)ThisControl).Text;
					}
					if ( ThisControl is WebDateChooser )
					{
						// A date chooser with no value yields null rather than "".
						formText = ((WebDateChooser)ThisControl).Value == null ? null : ((WebDateChooser)ThisControl).Value.ToString();
					}
					if (ThisControl is HtmlInputHidden )
					{
						formText = ((HtmlInputHidden)ThisControl).Value.ToString();
					}
					if ( ThisControl is WebNumericEdit )
					{
						formText = ((WebNumericEdit)ThisControl).ValueText;
					}
				}
				catch( Exception ex )
				{
					ex.HelpLink += string.Format("<br>Ошибка при чтении свойства FormText контрола <b>{0} - {1}</b>",this._objCode, this._title);
					throw ex;
				}
				return formText;
			}
			set
			{
				if( ThisControl == null )
				{
					throw new Exception( string.Format("На форме не найден контрол {0}-{1}", 
						this._objCode, this._title) );

				}
				string val = value;

				try
				{

					if ( ThisControl is TextBox )
					{
						((TextBox)ThisControl).Text = val;
					}

					if ( ThisControl is CheckBox )
					{
						((CheckBox)ThisControl).Checked = val == "1" ? true : false;
					}

					if ( ThisControl is Label )
					{
						((Label)ThisControl).Text = val;
					}

					// Also runs for WebNumericEdit, whose ValueText is then set again below.
					if ( ThisControl is WebTextEdit )
					{
						((WebTextEdit)ThisControl).Text = val;
					}

					if ( ThisControl is WebDateChooser && val != null )
					{
						// Longer values keep their first ten characters; shorter ones are
						// converted from year-month-day order. A null value leaves the chooser
						// unchanged.
						if ( val.Length > 10 )
						{
							((WebDateChooser)ThisControl).Value = val.Substring( 0, 10 );
						}
						else
						{
							((WebDateChooser)ThisControl).Value = CustomDateTime.ConvertToDMYP( val, CustomDateTime.DF.YMD );
						}
					}

					if ( ThisControl is HtmlInputHidden )
					{
						((HtmlInputHidden)ThisControl).Value = val;
					}
				
					if ( ThisControl is WebNumericEdit )
					{
						((WebNumericEdit)ThisControl).ValueText = val;
						try
						{
							DateTime dt;
							// A value that parses as a date puts its year into the numeric editor.
							if ( DateTime.TryParse( value, out dt ) )
							{
								((WebNumericEdit)ThisControl).ValueInt = dt.Year;
							}
						}
						catch{}
					}

					// Если контрол - выпадающий список
					// то добавляем значение по переданному тексту
					try
					{
						if ( ThisControl is DropDownList )
						{
							FillDDL();
							DropDownList ddl = ThisControl as DropDownList;
							// An empty value or an empty list leaves the dropdown unselected and
							// without the change handler.
							if ( val != null && val.Length != 0 && ddl.Items .Count != 0 )
							{	
								ddl.Attributes["onchange"] = "ChangeDDL('"+ddl.ID+"'); return false;";

								//Если значение есть в списке - выбираем его,
								//иначе выбираем первый пункт
								ListItem item = ddl.Items.FindByValue( val.Trim() );
								int index = ddl.Items.IndexOf( item );
								// A value not in the list selects the first item.
								if ( index == -1 )
								{
									index = 0;
									ddl.SelectedIndex = index;
								}
								else
								{
									ddl.SelectedIndex = index;
								}
							}
						}
					}
					catch (Exception ex)
					{
						ex.HelpLink += string.Format("<br>Ошибка при простановке значения <b>{0}</b> в DropDownList <b>{1}-{2}</b>", val, this._objCode, this._title);
						throw ex;
					}

				}
				catch( Exception ex)
				{
					ex.HelpLink += string.Format("<br>Ошибка при записи значения <b>{0}</b> в свойство FormText контрола <b>{1}-{2}</b>", val, this._objCode, this._title);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Пишет в строку форматную строку с ключем для управляющего
		/// контрола
		/// </summary>
		public string FormValue
		{
			get
			{
				string formValue = "";
				try
				{
					if ( ThisControl is Label )
					{
						formValue = ((Label)ThisControl).Text;
					}

					if ( ThisControl is DropDownList )
					{
						if(((DropDownList)ThisControl).SelectedItem != null)
							formValue = ((DropDownList)ThisControl).SelectedItem.Value;                        
						else
							formValue = "";
						

						// The value is taken from the "<code>_h" hidden field created in Draw,
						// replacing the selected item's value; without that field this throws.
						formValue = (ThisControl.Parent.FindControl(ThisControl.ID + "_h") as HtmlInputHidden).Value ;
					}

					if ( ThisControl is CheckBox )
					{
						formValue = ((CheckBox)ThisControl).Checked ? "1" : "0";
					}

					if ( ThisControl is TextBox )
					{
						formValue = ((TextBox)ThisControl).Text;
					}

					if ( ThisControl is WebTextEdit && !(ThisControl is WebNumericEdit) )
					{
						formValue = (string)((WebTextEdit)ThisControl).Value;
					}

					if ( ThisControl is WebDateChooser )
					{
						formValue = ((WebDateChooser)ThisControl).Value == null ? null : ((WebDateChooser)ThisControl).Value.ToString();
					}
					if (ThisControl is HtmlInputHidden )
					{
						formValue = ((HtmlInputHidden)ThisControl).Value.ToString();
					}
					if ( ThisControl is WebNumericEdit )
					{
						formValue = ((WebNumericEdit)ThisControl).ValueText;
					}
				}
				catch( Exception ex)
				{
					ex.HelpLink += string.Format("<br>Ошибка при получении данных для контрола <b>{0} - {1} с формы</b>", this._objCode, this._title);
					throw ex;
				}
				return formValue;
			}
			set
			{
				try
				{
					// Запишем в контрол с ключем какое-то значение
					string val = value;

					if ( ThisControl is DropDownList )
					{
						// Selects by exact value; no match leaves the current selection.
						foreach(ListItem li in ((DropDownList)ThisControl).Items)
						{
							if(li.Value == val)
							{
								((DropDownList)ThisControl).ClearSelection();
								li.Selected = true;
								break;
							}
						}
					}
				}
				catch( Exception ex )
				{
					ex.HelpLink += string.Format("<br>Ошибка при простановке данных контрола <b>{0} - {1}</b> на форму<br>", 
						this._objCode, this._title);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Работа с первичным ключем
		/// </summary>
		public string DBText
		{
			get
			{
			
				try
				{
					//Проверяем, загружен ли объект датасета
					if( dtValues.Rows.Count == 0 )
					{
						return "";
					}
					return dtValues.Rows[ 0 ][ _fieldData ].ToString();
				}
				catch ( Exception ex ) 
				{
					Utils.TraceEx(ex.Message);
				}
				return null;
			}
			set
			{
				try
				{
					if(_fieldData == "" )
					{
						throw new Exception( string.Format("Отсутствует поле FIELD_DATA для <b>{0}</b>", this._title ) );
					}

					//Если значение для дропдауна настроено на свое же поле, то внутренние значение будут переписаны с настоящего значения на текстовое
					if(_fieldData == _fieldKey && Utils.IsStringsEqual(_aspType,"DropDownList"))
					{
						return ; 
					}

					DataRow dr;

					//Проверяем, содержит ли датасет строку
					if( dtValues.Rows.Count == 0 )
					{
						dr = dtValues.NewRow();
						dtValues.Rows.Add( dr );
					}				

					//Определим тип в таблице
					Type type = dtValues.Rows[ 0 ][ _fieldData ].GetType();

					object val = null;

					val = type == typeof( DateTime ) && value != null ?
						Convert.ToDateTime( value ) : val; 
                    

					val = type == typeof( DBNull ) ?
						value : val; 

					val = type == typeof( string ) ?
						value : val; 

					// A blank string for an int cell becomes DBNull. For types not listed, val
					// stays null.
					val = type == typeof( int ) && value != null ?
						( value.Trim().Length == 0 ? (object)DBNull.Value : Convert.ToInt32( value ) ) : val; 

					val = type == typeof( decimal ) && value != null ?
						Convert.ToDecimal( value ) : val; 

					// A failed store is swallowed, so the cell keeps its old value.
					try
					{					
						dtValues.Rows[ 0 ][ _fieldData ] = val;
					}
					catch{}
				
				}
				catch( Exception ex )
				{
					ex.HelpLink += string.Format("<br>Ошибка при записи данных <b>{0}</b> контрола  <b>{1} - {2}</b> в датасет", 
						value,this._objCode, this._title);
					throw ex;
				}
			} // End set
		}

		public string DBValue
		{
			get
			{
				try
				{
					//Проверяем, загружен ли объект датасета
					if( dtValues.Rows.Count == 0 )
					{
						return "";
					}
					if( _fieldKey.Trim() == "")
					{
						return "";
					}
					return dtValues.Rows[ 0 ][ _fieldKey ].ToString();
				}
				catch ( Exception ex ) 
				{
					Utils.TraceEx(ex.Message);
				}	
				return null;
			}
			set
			{
				try
				{
					DataRow dr;

					//Проверяем, содержит ли датасет строку
					if( dtValues.Rows.Count == 0 )
					{
						dr = dtValues.NewRow();
						dtValues.Rows.Add( dr );
					}				

					// Если поля нет (как для кнопок), выходим
					if ( Utils.IsStringEmpty( _fieldKey ) )
						return;

					// An empty value never clears the cell; it keeps what was there.
					if ( Utils.IsStringEmpty(value) )
					{
						return;
					}

					Type type = dtValues.Rows[ 0 ][ this._fieldKey ].GetType();

					object val = null;

					val = type == typeof( DateTime ) ?
						Convert.ToDateTime( value ) : val; 

					val = type == typeof( DBNull ) ?
						value : val; 

					val = type == typeof( int ) ?
						Convert.ToInt32( value ) : val; 

					val = type == typeof( short ) ?
						Convert.ToInt16( value ) : val; 

					val = type == typeof( long ) ?
						Convert.ToInt64( value ) : val; 

					val = type == typeof( byte ) ?
						Convert.ToByte( value ) : val; 

					val = type == typeof( string ) ?
						value : val; 	
				
					val = type == typeof( decimal ) ?
						Convert.ToDecimal( value ) : val; 

					// As in DBText, a failed store leaves the cell unchanged.
					try
					{
						dtValues.Rows[ 0 ][ this._fieldKey ] = val;
					}
					catch{}
					
				}
				catch( Exception ex )
				{
					ex.HelpLink += string.Format("<br>Ошибка при записи данных <b>{0}</b> контрола  <b>{1} - {2}</b> в датасет", 
						value,this._objCode, this._title);
					throw ex;
				}
			} // End set
		}

		/// <summary>
		/// Записывает информацию контола в датасет
		/// </summary>
		public void FillDS() 
		{
			// Grid columns, buttons, labels and grid_class controls are not written back.
			if( this._aspType.StartsWith("gc_") ) return;
			if (_className == null)return;
			if(_className.Equals("grid_class"))return;
			if(_className.Equals("button"))return;
			if(_className.Equals("label"))return;

			// Value is written before text. For a dropdown whose data and key fields coincide, the
			// DBText setter returns early, so the key written first is kept.
			try
			{
				//Getting values from form...
				DBValue = this.FormValue;
				DBText  = this.FormText;
			}
			catch( Exception ex )
			{
				// Building this message reads FormText and FormValue again, which can throw a new
				// exception in place of the original.
				ex.HelpLink += string.Format("<br>Ошибка при записи данных <b>{2} - {3}</b> контрола  <b>{0} - {1}</b> в датасет", 
					this._objCode, this._title, this.FormText, this.FormValue );
				throw ex;
			}
		}
	}
}
