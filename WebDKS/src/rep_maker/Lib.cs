/*
 * Evaluates formula text that contains named function calls, and renders sums, digit strings and
 * dates as Russian words or formatted text. doExclFunc drives the evaluation: exclFunc picks the
 * first arrExclFunc name present with '(', grabFunc cuts out that balanced call, a_get_param
 * splits its arguments at top-level separators, and the computed value is spliced back before the
 * text is scanned again. After that, '&' joins, arifmetic and a final comparison finish the
 * result. Each replace_* method rewrites the first call of one more function (ЕПУСТО, ДАТАПРОП,
 * СУММАПРОП, МЕСЯЦПРОП2, ИНН) in place. Truth values travel as the text tokens ИСТИНА and ЛОЖЬ;
 * every method of Comm is static, and the only static fields are arrExclFunc and cmdTimeout.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace ReportMaker
{
	/// <summary>
	/// Holds the shared timeout value and the nested Comm helpers; the constructor sets nothing,
	/// and Comm's members are static, so no instance is needed to use them.
	/// </summary>
	public class Lib
	{
		/// <summary>
		/// Public, static and writable: a value assigned by any caller replaces the default for
		/// every later reader in the same process.
		/// </summary>
		public static int cmdTimeout = 60000;

		public Lib()
		{
		}
        /// <summary>
        /// Static helpers for the formula engine; they call one another directly or through
        /// Lib.Comm and keep no state of their own between calls.
        /// </summary>
        public class Comm
		{
          /// <summary>
          /// Names recognised by exclFunc and doExclFunc; the 1-based position of a name is its
          /// case number in doExclFunc's switch, so reordering or inserting entries changes which
          /// code runs. ЕСЛИ and ИЛИ must stay before И: the texts 'ЕСЛИ(' and 'ИЛИ(' both contain
          /// 'И(', and exclFunc returns the first matching entry.
          /// </summary>
          public static string[] arrExclFunc={
				"ЕСЛИ",
				"СЖПРОБЕЛЫ",
				"ТЕКСТ",
				"ГОД",
				"НЕ",
				"ИЛИ",
				"И",
				"МАКС",
				"МЕСЯЦ",
				"ДЕНЬ",
				"ЦЕЛОЕ"
				};

          /// <summary>
          /// Builds display text from lcString and an optional lcCPPU: the first is trimmed, an
          /// all-zero value of ten or twelve characters becomes НЕТ, a non-empty lcCPPU is added
          /// after ' КПП ', and a space always ends the result. Example: ('0000000000', ' 123 ')
          /// gives 'НЕТ КПП 123 ', and ('7701', '') gives '7701 '.
          /// </summary>
          public static string INN(string lcString,string lcCPPU)
              {
                  string str2;
                  string StrTemp1 = lcString.Trim();
                  if ((StrTemp1=="0000000000")|(StrTemp1=="000000000000"))
                  {
                            StrTemp1="НЕТ";
                  }
                  if (lcCPPU!="")
                  {
                      str2 = (StrTemp1 + " КПП " + lcCPPU.Trim()) + " ";
                   }
                      else
                      {
                   str2 = StrTemp1 + " ";
                      }
                  return str2;
              }
              /// <summary>
              /// Returns true when s is null or has length zero; a string of spaces counts as
              /// filled and gives false.
              /// </summary>
              public static bool n_or_e(string s)
              {
                  bool result=true;
                  if ((s!=null) && (s!=""))
                      result=false;
                  return result;
              }
              /// <summary>
              /// Case-insensitive replace of every oldVal in source by newVal. Positions come from
              /// upper-cased copies, and each next search starts at index + newVal.Length, past the
              /// text just inserted, so a newVal that itself contains oldVal is not replaced again.
              /// Example: ('abcABC', 'b', 'x') finds 1, then 4, and gives 'axcAxC'.
              /// </summary>
              public static string replaceCsIS(string source, string oldVal, string newVal)
              {
                  string source2 = source;
                  for (int index = source2.ToUpper().IndexOf(oldVal.ToUpper()); index > -1; index = source2.ToUpper().IndexOf(oldVal.ToUpper(), index + newVal.Length))
                      source2 = source2.Substring(0, index) + newVal + source2.Substring(index + oldVal.Length);
                  return source2.ToString();
              }
		/// <summary>
		/// Renders a date as day, month and year, joined by dots, or by spaces when dt_m_word
		/// selects a month name from mn1. dt_long_year keeps four year digits instead of the last
		/// two. Numeric day and month get a leading zero; with words the day is left as is.
		/// Example: 5 March 2021 gives '05.03.21' with both flags false and '5 Марта 2021' with
		/// both true.
		/// </summary>
		public static string dateprop1(DateTime dat, bool dt_long_year, bool dt_m_word)
	{
		string s0="";
		if ((dat.ToString()!=null))
		{
			string[] mn1={
				    "Января",
				    "Февраля",
				    "Марта",
				    "Апреля",
				    "Мая",
				    "Июня",
				    "Июля",
				    "Августа",
				    "Сентября",
				    "Октября",
				    "Ноября",
				    "Декабря"
				};

			string yy1=dat.Year.ToString().Trim();
			if ((yy1!="0") && (!dt_long_year))
			{
				// Takes characters 2 and 3 of the year text, so 2021 becomes '21'; this expects a
				// four-digit year.
				yy1=yy1.Substring(2,2);
			}
			string mm1=dat.Month.ToString().Trim();
			if (mm1!="0")
			{
				if (dt_m_word)
				{
					// Month 1..12 indexes mn1 at month - 1; the Length check below then never pads
					// a name, only a one-digit number.
					mm1=mn1[Convert.ToInt32(mm1)-1];
				}
				if (mm1.Length==1)
				{
					mm1="0"+ mm1;
				}
			}
			string dd1=dat.Day.ToString().Trim();
			if ((dd1.Length==1) && (!dt_m_word))
			{
				dd1="0"+ dd1;
			}
			if (dt_m_word)
				{
		s0=dd1+" "+mm1+" "+yy1;
				}
				else
				{
				s0=dd1+"."+mm1+"."+yy1;
				}
			// The 13 trailing spaces are part of the returned value, so callers get extra width
			// and must trim if they need the bare date.
			s0=s0+"             ";
		}
		return s0;
	}
        /// <summary>
        /// Writes a money sum either in Russian words (nm_propis) or as digits like '1234-50'.
        /// nm_padeg chooses the kopeck noun by the number's ending instead of always 'копеек', and
        /// nm_equ drops a zero kopeck part in words or writes '1234=' in digits. The integer part
        /// is spelled triad by triad from the highest using rub1, razriad3 and ty; the result is
        /// capitalised and followed by a fixed run of spaces.
        /// </summary>
        public static string summaprop1(double summa1, bool nm_propis, bool nm_padeg,bool nm_equ)
	{
		string s0="";
		double sum2=System.Math.Abs(summa1);
		// Group nouns: row n1 - 1 is the group (rubles, thousands, millions and up; six rows, so
		// at most 18 integer digits), and the three columns are the forms used after 1, after 2-4,
		// and after 0, 5-9 or a teen.
		string[,] rub1={
			{"рубль", "рубля", "рублей"},
			{"тысяча", "тысячи", "тысяч"},
			{"миллион", "миллиона", "миллионов"},
			{"миллиард", "миллиарда", "миллиардов"},
			{"триллион", "триллиона", "триллионов"},
			{"триллиард", "триллиарда", "триллиардов"}
			};


		// Row is a digit 0..9; columns: 0 hundreds word, 1 tens word, 2 unit word, 3 unit word for
		// the thousands group (одна, две), 4 the word for 10 + digit. Row 0 is empty apart from
		// 'десять'.
		string[,] razriad3={
		  {"", "", "", "", "десять"},
		  {"сто", "десять", "один", "одна", "одиннадцать"},
		  {"двести", "двадцать", "два", "две", "двенадцать"},
		  {"триста", "тридцать", "три", "три", "тринадцать"},
		  {"четыреста", "сорок", "четыре", "четыре", "четырнадцать"},
		  {"пятьсот", "пятьдесят", "пять", "пять", "пятнадцать"},
		  {"шестьсот", "шестьдесят", "шесть", "шесть", "шестнадцать"},
		  {"семьсот", "семьдесят", "семь", "семь", "семнадцать"},
		  {"восемьсот", "восемьдесят", "восемь", "восемь", "восемнадцать"},
		  {"девятьсот", "девяносто", "девять", "девять", "девятнадцать"}
		  };
		// Maps the last digit to a 1-based rub1 column: 1 gives the first form, 2-4 the second, 0
		// and 5-9 the third.
		int[] ty={3, 1, 2, 2, 2, 3, 3, 3, 3, 3};
		string s2="";
		System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
		nfi.NumberDecimalDigits=2;
		// Text of the absolute value with '.' as separator, e.g. 1234.5 gives '1234.5'; the next
		// steps pad it to two decimals, so it becomes '1234.50' and 7 becomes '7.00'. The words
		// branch reads only the two digits after the dot, so 1.239 yields 23 kopecks there.
		string s1=sum2.ToString(nfi);
		if (s1.IndexOf(".")==-1)
		{
			s1=s1+".00";
		}
		else
		{
			if (s1.IndexOf(".")==s1.Length-2)
			{
				s1=s1+"0";
			}
		}
		s1=s1.Replace(",",".");
		if (nm_propis)
		{
			string s3=s1.Substring(s1.IndexOf(".")+ 1, 2);
			// Prefixes two zeros and keeps the last whole triads, so the integer text splits into
			// groups of three: '1234' becomes '001234' (n1 = 2), '12345' becomes '012345' (n1 =
			// 2), '5' becomes '005' (n1 = 1).
			s1="00"+ s1.Substring(0, s1.IndexOf("."));
			int n1=s1.Length/3;
			s1=s1.Substring(s1.Length-n1*3, n1*3);
			// Reached only when the integer part is zero; kopecks are still added below.
			if ((n1==1) && (s1=="000"))
			{
				s2="Ноль рублей ";
			}
			else
			while (n1>0)
			{
				// Each pass reads the leading triad: its first character is the hundreds, n2 the
				// tens, n3 the units; n1 counts the groups left, so n1 == 2 is thousands and n1 ==
				// 1 the rubles group.
				int n2=Convert.ToInt32(s1.Substring(1, 1));
				int n3=Convert.ToInt32(s1.Substring(2, 1));
				string s4;
				// Tens digit 1 means 10-19: the hundreds word plus the teen word, and the group
				// noun later takes the third form whatever n3 is.
				if (n2==1)
				{
					s4=(razriad3[Convert.ToInt32(s1.Substring(0, 1)),0]).Trim()+ " " + (razriad3[n3,4]).Trim();
				}
				else
				{
					s4=(razriad3[Convert.ToInt32(s1.Substring(0, 1)),0]).Trim()+ " " + (razriad3[n2,1]).Trim()+ " ";
					// The column-3 unit words apply only to thousands (n1 == 2), giving 'одна
					// тысяча' and 'две тысячи'.
					if (n1==2)
					{
						s4=s4+ razriad3[n3,3];
					}
					else
					{
						s4=s4+ razriad3[n3,2];
					}
				}
				// A group whose digits are all zero yields blank text and is skipped with its
				// noun, except the rubles group, which always adds the ruble noun: 1000 gives
				// 'одна тысяча рублей'.
				if ((s4.Trim()!="") || (n1==1))
				{
					if (n2==1)
					{
						// Trace for 1234.50: triad '001' yields 'одна' plus 'тысяча' (ty[1] = 1),
						// then triad '234' yields 'двести тридцать четыре' plus 'рубля' (ty[4] =
						// 2).
						s2=(s2+ s4).Trim()+ " "+ rub1[(n1-1),2]+ " ";
					}
					else
					{
						s2=(s2+ s4).Trim()+ " "+ rub1[(n1-1),(ty[n3]-1)]+ " ";
					}
				}
				if (n1>1)
				{
					// Drops the triad just spelled; after the last one s1 is emptied and n1
					// reaches 0.
					s1=s1.Substring(3, (n1-1)*3);
				}
				else
				{
					s1="";
				}
				n1=n1-1;
			}
			// Kopecks are written as two digits, not words; with nm_equ a '00' part is left out
			// entirely.
			if (!((nm_equ) && (s3=="00")))
			{
				// Without nm_padeg the noun is always 'копеек'. With it, 10-19 and endings 0 or
				// 5-9 take 'копеек', ending 1 takes 'копейка', and 2-4 'копейки': '21' gives '21
				// копейка', '03' gives '03 копейки', '11' gives '11 копеек'.
				if ((!nm_padeg) || (Convert.ToInt32(s3.Substring(0, 1))==1) || (ty[Convert.ToInt32(s3.Substring(1, 1))]==3))
				{
					s2=s2+ s3+ " копеек";
				}
				else
				{
					if (Convert.ToInt32(s3.Substring(1, 1))==1)
					{
						s2=s2+ s3+ " копейка";
					}
					else
					{
						s2=s2+ s3+ " копейки";
					}
				}
			}
			// The sign comes from summa1 because sum2 is the absolute value; only this words
			// branch shows it.
			if (summa1<0)
			{
				s2="минус "+ s2;
			}
		}
		else
		{
			// Digits form: integer part, then '-' and the two decimals, or '=' alone when nm_equ
			// and the decimals are '00'; 1234.5 gives '1234-50', and 7 with nm_equ gives '7='.
			if ((s1.Substring(s1.Length-2, 2)=="00") && (nm_equ))
			{
				s2=s1.Substring(0, s1.Length-3)+ "=";
			}
			else
			{
				s2=s1.Substring(0, s1.Length-3)+ "-"+ s1.Substring(s1.Length-2, 2);
			}
		}
		// First character upper-cased and the rest lower-cased, so 'минус одна ...' becomes 'Минус
		// одна ...'. s2 is never empty here: every branch above leaves at least a noun, '-' or
		// '='.
		s0=(s2.Substring(0, 1)).ToUpper()+ s2.Substring(1, s2.Length-1).ToLower()+ "                                                                      ";
		return s0;
	}

        /// <summary>
        /// Spells a string of digits in Russian words, reading two digits at a time from the right:
        /// the last two pick a ready phrase from Razriad (up to 20) or a tens word plus a unit
        /// phrase, the digit before them adds a hundreds word, and n1 moves on to the next group
        /// noun. Input must hold only digits; Razriad has four rows, so it covers at most twelve
        /// digits. Example: '1234' gives 'одна тысяча двести тридцать четыре рубля'.
        /// </summary>
        public static string summaprop(string summa)
	{
        // Row is the group (rubles, thousands, millions, billions); column k is the phrase for k
        // of that unit with the noun in matching form, and column 0 holds the bare noun used after
        // 0 or after round tens and hundreds.
        string[,] Razriad = new string[4, 21];
//объявление массива заголовков рублей
      Razriad [0, 0] = "рублей";
      Razriad [0, 1] = "один рубль";
      Razriad [0, 2] = "два рубля";
      Razriad [0, 3] = "три рубля";
      Razriad [0, 4] = "четыре рубля";
      Razriad [0, 5] = "пять рублей";
      Razriad [0, 6] = "шесть рублей";
      Razriad [0, 7] = "семь рублей";
      Razriad [0, 8] = "восемь рублей";
      Razriad [0, 9] = "девять рублей";
      Razriad [0, 10] = "десять рублей";
      Razriad [0, 11] = "одиннадцать рублей";
      Razriad [0, 12] = "двенадцать рублей";
      Razriad [0, 13] = "тринадцать рублей";
      Razriad [0, 14] = "четырнадцать рублей";
      Razriad [0, 15] = "пятнадцать рублей";
      Razriad [0, 16] = "шестнадцать рублей";
      Razriad [0, 17] = "семнадцать рублей";
      Razriad [0, 18] = "восемнадцать рублей";
      Razriad [0, 19] = "девятнадцать рублей";
      Razriad [0, 20] = "двадцать рублей";
//объявление массива тысяч
      Razriad [1, 0] = "тысяч";
      Razriad [1, 1] = "одна тысяча";
      Razriad [1, 2] = "две тысячи";
      Razriad [1, 3] = "три тысячи";
      Razriad [1, 4] = "четыре тысячи";
      Razriad [1, 5] = "пять тысяч";
      Razriad [1, 6] = "шесть тысяч";
      Razriad [1, 7] = "семь тысяч";
      Razriad [1, 8] = "восемь тысяч";
      Razriad [1, 9] = "девять тысяч";
      Razriad [1, 10] = "десять тысяч";
      Razriad [1, 11] = "одиннадцать тысяч";
      Razriad [1, 12] = "двенадцать тысяч";
      Razriad [1, 13] = "тринадцать тысяч";
      Razriad [1, 14] = "четырнадцать тысяч";
      Razriad [1, 15] = "пятнадцать тысяч";
      Razriad [1, 16] = "шестнадцать тысяч";
      Razriad [1, 17] = "семнадцать тысяч";
      Razriad [1, 18] = "восемнадцать тысяч";
      Razriad [1, 19] = "девятнадцать тысяч";
      Razriad [1, 20] = "двадцать тысяч";
//объявление массива миллионов
      Razriad [2, 0] = "миллионов";
      Razriad [2, 1] = "один миллион";
      Razriad [2, 2] = "два миллиона";
      Razriad [2, 3] = "три миллиона";
      Razriad [2, 4] = "четыре миллиона";
      Razriad [2, 5] = "пять миллионов";
      Razriad [2, 6] = "шесть миллионов";
      Razriad [2, 7] = "семь миллионов";
      Razriad [2, 8] = "восемь миллионов";
      Razriad [2, 9] = "девять миллионов";
      Razriad [2, 10] = "десять миллионов";
      Razriad [2, 11] = "одиннадцать миллионов";
      Razriad [2, 12] = "двенадцать миллионов";
      Razriad [2, 13] = "тринадцать миллионов";
      Razriad [2, 14] = "четырнадцать миллионов";
      Razriad [2, 15] = "пятнадцать миллионов";
      Razriad [2, 16] = "шестнадцать миллионов";
      Razriad [2, 17] = "семнадцать миллионов";
      Razriad [2, 18] = "восемнадцать миллионов";
      Razriad [2, 19] = "девятнадцать миллионов";
      Razriad [2, 20] = "двадцать миллионов";
//объявление массива миллиардов
      Razriad [3, 0] = "миллиардов";
      Razriad [3, 1] = "один миллиард";
      Razriad [3, 2] = "два миллиарда";
      Razriad [3, 3] = "три миллиарда";
      Razriad [3, 4] = "четыре миллиарда";
      Razriad [3, 5] = "пять миллиардов";
      Razriad [3, 6] = "шесть миллиардов";
      Razriad [3, 7] = "семь миллиардов";
      Razriad [3, 8] = "восемь миллиардов";
      Razriad [3, 9] = "девять миллиардов";
      Razriad [3, 10] = "десять миллиардов";
      Razriad [3, 11] = "одиннадцать миллиардов";
      Razriad [3, 12] = "двенадцать миллиардов";
      Razriad [3, 13] = "тринадцать миллиардов";
      Razriad [3, 14] = "четырнадцать миллиардов";
      Razriad [3, 15] = "пятнадцать миллиардов";
      Razriad [3, 16] = "шестнадцать миллиардов";
      Razriad [3, 17] = "семнадцать миллиардов";
      Razriad [3, 18] = "восемнадцать миллиардов";
      Razriad [3, 19] = "девятнадцать миллиардов";
      Razriad [3, 20] = "двадцать миллиардов";

        // Row 0 holds tens words for 10..90 at index tens - 1; row 1 holds hundreds words for
        // 100..900 at index hundreds - 1.
        string[,] Razriad3 = new string[2, 9];
 //объявление массива десятков
      Razriad3[0, 0] = "десять";
      Razriad3[0, 1] = "двадцать";
      Razriad3[0, 2] = "тридцать";
      Razriad3[0, 3] = "сорок";
      Razriad3[0, 4] = "пятьдесят";
      Razriad3[0, 5] = "шестьдесят";
      Razriad3[0, 6] = "семьдесят";
      Razriad3[0, 7] = "восемьдесят";
      Razriad3[0, 8] = "девяносто";
 //объявление массива сотен
      Razriad3[1, 0] = "сто";
      Razriad3[1, 1] = "двести";
      Razriad3[1, 2] = "триста";
      Razriad3[1, 3] = "четыреста";
      Razriad3[1, 4] = "пятьсот";
      Razriad3[1, 5] = "шестьсот";
      Razriad3[1, 6] = "семьсот";
      Razriad3[1, 7] = "восемьсот";
      Razriad3[1, 8] = "девятьсот";
      string s0 = "";
      string s2 = summa;
      int n1 = 0;
//важно! отсчет начинается справая налево!!!

      while (s2.Length>0)
	{
                  string i1;
          // Takes the last two remaining digits as one number when at least two are left,
          // otherwise the last single digit.
          if (s2.Length>1)
              {
            i1=s2.Substring((s2.Length-2), 2);
            s2=s2.Substring(0, (s2.Length-2));

          // Values 0..20 map straight to Razriad columns, so teens need no separate table.
          if (Convert.ToInt32(i1)<21)
              {
              // A zero pair is written only for the rubles group or when the hundreds digit before
              // it is non-zero, so '1000000' leaves out the empty thousands group while '200000'
              // gives 'двести тысяч рублей'.
              if ((Convert.ToInt32(i1)>0) || (n1==0) || ((s2.Length>0) && (s2[s2.Length-1]!='0')))
              s0=(Razriad[n1, Convert.ToInt32(i1)])+ s0;
              }
              else
              {
               // For 21..99: the tens word for the first digit (cel only cuts a decimal point from
               // the quotient text) plus Razriad[n1, units], where units 0 gives the bare noun:
               // '30' in the rubles group reads 'тридцать рублей'.
               s0=(Razriad3[0, Convert.ToInt32(cel((Convert.ToInt32(i1)/10).ToString()))-1])+ " "+ (Razriad[n1, Convert.ToInt32(i1.Substring(1))])+ s0;
              }
          }
              else
              {

             // Odd-length input leaves one leading digit for the top group, spelled with its noun
             // directly.
             i1=s2.Substring((s2.Length-1), 1);
             s2=s2.Substring(0, (s2.Length-1));

              s0=(Razriad[n1,Convert.ToInt32(i1)])+ s0;
              }

         // The digit left of the pair is the hundreds of the same group; zero adds nothing.
         if (s2.Length>0)
         {
             i1=s2.Substring((s2.Length-1), 1);
             s2=s2.Substring(0, (s2.Length-1));

             if (Convert.ToInt32(i1)>0)
             {
                 s0=(Razriad3[1, Convert.ToInt32(i1)-1])+ " "+ s0;
              }

          	}
           n1=n1+1;
            // Puts a space before this text, because the next, higher group is prefixed on the
            // following pass.
            if ((s2.Length>0) && (s0[0]!=' '))
            {
              s0=" "+ s0;
            }

	}
        return s0;

	}


 /// <summary>
 /// Returns s2 when s1 is empty or consists only of nested double-quote pairs; otherwise returns s1
 /// unchanged, quotes included. Example: nvl('""', 'x') gives 'x', while nvl('"a"', 'x') gives
 /// '"a"'.
 /// </summary>
 public static string nvl(string s1,string s2)
 {
     string sRes = s1;
     if (s1.Length > 1)
     {
         bool bln = false;
         while ((s1.Length > 1) && (!bln))
         {
             // One outer pair is removed per pass while both ends are quotes and more than one
             // character is left; a lone quote character stays and counts as not empty.
             if ((s1[0] == '"') & (s1[s1.Length - 1] == '"'))
             {
                 s1 = s1.Substring(1, s1.Length - 2);
             }
             else
             {
                 bln = true;
             }
         }
     }
     if (s1 == "")
     {
         sRes = s2;
     }
     return sRes;
 }

 /// <summary>
 /// Chooses s1 when usl is true, s2 otherwise.
 /// </summary>
 public static string esli1(bool usl,string s1,string s2)
 {
     string sRes;
     if (usl)
     {
         sRes = s1;
     }
     else
     {
         sRes = s2;
     }
     return sRes;
 }


 /// <summary>
 /// Evaluates a condition given as text and returns s1 or s2. The tokens ИСТИНА and ЛОЖЬ choose
 /// directly; otherwise the text is split at an operator into left and right parts. Each test
 /// assigns sRes, so a later matching test replaces an earlier result; text that matches none of
 /// them gives an empty string.
 /// </summary>
 public static string esli(string usl,string s1,string s2)
 {
     string sRes="";
     if (usl.Trim() == "ИСТИНА")
     {
         sRes = s1;
     }
     if (usl.Trim() == "ЛОЖЬ")
     {
         sRes = s2;
     }
     if (usl.IndexOf("=")>-1)
     {
                 // Appending '=' before reading field 2 makes the text after the operator a
                 // countable field, because a_get_param only returns fields followed by a
                 // separator. 'a = b' gives 'a ' and ' b', compared after trimming as plain text.
                 string s3=a_get_param(usl,1,"=");
                 string s4=a_get_param(usl+"=",2,"=");
               if (s3.Trim() == s4.Trim())
               {
                   sRes = s1;
               }
               else
               {
                   sRes = s2;
               }

     }
     // '<>' is tested before the one-character operators, and the else keeps '>' and '<' from
     // reading its halves again.
     if (usl.IndexOf("<>")>-1)
     {
                 string s3=a_get_param(usl,1,"<>");
                 string s4=a_get_param(usl+"<>",2,"<>");
               if (s3.Trim() != s4.Trim())
               {
                   sRes = s1;
               }
               else
               {
                   sRes = s2;
               }

     }
       else
     {
  	   if (usl.IndexOf(">")>-1)
	   {
                 string s3=a_get_param(usl,1,">");
                 string s4=a_get_param(usl+">",2,">");
              if (Convert.ToDouble(s3.Trim()) > Convert.ToDouble(s4.Trim()))
               {
                   sRes = s1;
               }
               else
               {
                   sRes = s2;
               }

        }
  	   if (usl.IndexOf("<")>-1)
	   {
                 string s3=a_get_param(usl,1,"<");
                 string s4=a_get_param(usl+"<",2,"<");
 				if (Convert.ToDouble(s3.Trim()) < Convert.ToDouble(s4.Trim()))
               {
                   sRes = s1;
               }
               else
               {
                   sRes = s2;
               }

        }

         }
     return sRes;
 }
        /// <summary>
        /// Returns the first ';' field of arg when the second field is exactly a quoted zero ("0"),
        /// otherwise arg unchanged; an empty arg comes back as is.
        /// </summary>
        private static string txt (string arg)
        {
                 string res=arg;
                 string sError="";
                 string nNomer="";
                if (arg!="")
                {
              	sError = a_get_param(arg+";",1,";");
              	nNomer = a_get_param(arg+";",2,";");
                }
            	if (nNomer == "\"0\"")
               {
                    res=sError;
               }
               return res;
         }


        /// <summary>
        /// Trims both ends only.
        /// </summary>
        private static string szProb (string str) {
            string sReturn = str.Trim();
            return sReturn;
          }

    /// <summary>
    /// Parses date with Convert.ToDateTime under the current culture and returns its year as text;
    /// unparsable text throws.
    /// </summary>
    public static string god(string date)
     {
     string res=date;
     res = Convert.ToDateTime(res).Year.ToString();
     return res;
     }

        /// <summary>
        /// Swaps ИСТИНА and ЛОЖЬ after trimming; any other text gives an empty string.
        /// </summary>
        private static string ne(string str) {
     string sReturn = "";
     if (str.Trim()=="ИСТИНА")
     {
        sReturn = "ЛОЖЬ";
     }
     if (str.Trim()=="ЛОЖЬ")
     {
        sReturn = "ИСТИНА";
     }
      return sReturn;
        }
           /// <summary>
           /// Returns ЛОЖЬ only when both arguments are ЛОЖЬ; any other pair, unknown text
           /// included, gives ИСТИНА.
           /// </summary>
           private static string ili (string s1, string s2) {
     string sReturn = "";
     if ((s1.Trim()=="ЛОЖЬ") && (s2.Trim()=="ЛОЖЬ"))
     {
        sReturn = "ЛОЖЬ";
     }
     else
     {
        sReturn = "ИСТИНА";
     }
      return sReturn;
        }
         /// <summary>
         /// Returns ЛОЖЬ when either argument is ЛОЖЬ, otherwise ИСТИНА, so unknown text counts as
         /// true.
         /// </summary>
         private static string i (string s1, string s2) {
     string sReturn = "";
     if ((s1.Trim()=="ЛОЖЬ") || (s2.Trim()=="ЛОЖЬ"))
     {
        sReturn = "ЛОЖЬ";
     }
     else
     {
        sReturn = "ИСТИНА";
     }
      return sReturn;
        }

    /// <summary>
    /// Every item must be a string holding a number; the largest is returned through
    /// double.ToString. The running value starts at -100000, so an empty list, or one with only
    /// smaller values, returns '-100000'.
    /// </summary>
    private static string max(ArrayList all) {

     string sReturn = "";

     double n = -100000;
     for (int i=0; i<all.Count; i++) {
        if (Convert.ToDouble((string)all[i]) > n) {
           n = Convert.ToDouble((string)all[i]);
        }
     }

     sReturn = n.ToString();
     return sReturn;

   }
        /// <summary>
        /// Second '.'-separated field as a number without leading zeros: '05.03.2021' gives '3'.
        /// The date needs two dots, since a_get_param cannot return the last field.
        /// </summary>
        private static string mes(string date)
        {
    string r1="";
  r1=(Convert.ToInt32(a_get_param(date,2,"."))).ToString();

    return r1;
        }
              /// <summary>
              /// First '.'-separated field as a number: '05.03.2021' gives '5'; at least one dot is
              /// needed.
              /// </summary>
              private static string den(string date)
        {
     string r1="";
  r1=(Convert.ToInt32(a_get_param(date,1,"."))).ToString();


    return r1;
        }
          /// <summary>
          /// Keeps the text before the first '.', with no rounding: '12.9' gives '12', '-3.7' gives
          /// '-3', and text without a dot comes back unchanged.
          /// </summary>
          private static string cel(string number)
        {
            string sReturn = "";
            int n = number.IndexOf(".");
            if (n>-1) {
              sReturn = number.Substring(0,n);
            }
            else {
              sReturn = number;
            }
            return sReturn;
        }




      /// <summary>
      /// Evaluates a formula string in stages: first it resolves every call to a name from
      /// arrExclFunc, then joins '&amp;' pieces, passes '+' or '-' text to arifmetic, and finally
      /// applies a top-level comparison that turns the whole result into ИСТИНА or ЛОЖЬ.
      /// </summary>
      public static string doExclFunc(string exFunc)
      {
            //ЕСЛИ  (УСЛОВИЕ ЛОГИЧЕСКОЕ;ЗНАЧЕНИЕ ПРИ ИСТИНЕ;ЗНАЧЕНИЕ ПРИ ЛОЖЬ)
            //СЖПРОБЕЛЫ("строка текста")
            //ТЕКСТ(ВЫРАЖЕНИЕ;ФОРМАТ)
            //ГОД(БДАТА)
            //НЕ(ЛОГИЧЕСКОЕ ВЫРАЖЕНИЕ)
            //ИЛИ(ЛОГИЧЕСКОЕ ВЫРАЖЕНИЕ 1;ЛОГИЧЕСКОЕ ВЫРАЖЕНИЕ 2;...)
            //И(ЛОГИЧЕСКОЕ ВЫРАЖЕНИЕ 1;ЛОГИЧЕСКОЕ ВЫРАЖЕНИЕ 2;...)
            //МАКС(ЧИСЛО 1;ЧИСЛО 2; ...)
            //МЕСЯЦ(ДАТА)
            //ДЕНЬ(ДАТА)

                string sRes = exFunc;
		string s1="";
                string s2="";
		string s3="";
            // exclFunc returns the 1-based index of the first arrExclFunc entry present with '(',
            // or -1; the loop ends only when no such call is left, so each handler's result must
            // remove the call text.
            int n1 = exclFunc(sRes);
		while (n1>0)
		{
			// s0 is the complete call, from the name's first occurrence through its balancing ')';
			// s4 is its argument list with the outer parentheses cut off.
			string s0 = grabFunc(sRes,arrExclFunc[n1-1],'(',')',"");
			string s4 = grabFunc(s0,"",'(',')',"");
			if (s4.Length>1)
			{
				s4=s4.Substring(1,s4.Length-2);
			}
                        // Cases follow arrExclFunc positions; each replaces every identical copy
                        // of s0 in sRes. Arguments reach handlers as raw text, so a nested call is
                        // evaluated first only when its name comes earlier in arrExclFunc than the
                        // outer one.
                        switch (n1)
			{
			// ЕСЛИ needs at least two ';' in s4, because field 2 is read without an appended
			// separator: 'c;a;b' gives condition 'c', then 'a' and 'b'.
			case 1:
				s1=Lib.Comm.a_get_param(s4,1,";");
				s2=Lib.Comm.a_get_param(s4,2,";");
				s3=Lib.Comm.a_get_param(s4+";",3,";");
				sRes=sRes.Replace(s0,Lib.Comm.esli(s1,s2,s3));	    	//ЕСЛИ
				break;
			case 2:
				sRes=sRes.Replace(s0,Lib.Comm.szProb(s4));              //СЖПРОБЕЛЫ
				break;
			case 3:
				// Only the first argument is handed to txt; with no ';' in it, txt returns it
				// unchanged, so ТЕКСТ(x;fmt) becomes x.
				s1=Lib.Comm.a_get_param(s4+";",1,";");
				s2=Lib.Comm.a_get_param(s4+";",2,";");
				sRes=sRes.Replace(s0,Lib.Comm.txt(s1));               //ТЕКСТ
				break;
			case 4:
				sRes=sRes.Replace(s0,Lib.Comm.god(s4));               //ГОД
				break;
			case 5:
				sRes=sRes.Replace(s0,Lib.Comm.ne(s4));                //НЕ
				break;
			// ИЛИ and И read only the first two ';' arguments; anything after them has no effect.
			case 6:
				s1=Lib.Comm.a_get_param(s4,1,";");
				s2=Lib.Comm.a_get_param(s4+";",2,";");
				sRes=sRes.Replace(s0,Lib.Comm.ili(s1,s2));            //ИЛИ
				break;
			case 7:
				s1=Lib.Comm.a_get_param(s4,1,";");
				s2=Lib.Comm.a_get_param(s4+";",2,";");
				sRes=sRes.Replace(s0,Lib.Comm.i(s1,s2));              //И
		        	break;
			case 8:
				// One item per ';' plus one, each read from s4 + ';' so the last argument is
				// reachable as a field.
				ArrayList arr = new ArrayList();
				for (int i=0; i<Lib.Comm.occurs(s4,";")+1; i++)
                                {
					s1=Lib.Comm.a_get_param(s4+";",i+1,";");
					arr.Add(s1);
				}
				sRes=sRes.Replace(s0,Lib.Comm.max(arr));               //МАКС

                                break;
			case 9:
				sRes=sRes.Replace(s0,Lib.Comm.mes(s4));                //МЕСЯЦ
			        break;
			case 10:
			      	sRes=sRes.Replace(s0,Lib.Comm.den(s4));                //ДЕНЬ
				break;
			case 11:
				sRes=sRes.Replace(s0,Lib.Comm.cel(s4));              //ЦЕЛОЕ
				break;
			    	}
				// Rescans the whole rewritten string, so a call exposed or produced by the last
				// replacement is handled on the next pass.
				n1=Lib.Comm.exclFunc(sRes);
		}




		// After all calls are resolved the text is treated as an expression. s01 ends up as the
		// last '&' piece, or the whole text when there is no '&'.
		string s00=sRes;
		string s01=sRes;
		string tempStr="";
      		//проверка на наличие &
  	      if (s01.IndexOf("&")>-1)
	      {
		    tempStr="";
		    // One pass more than there are '&' signs; each pass moves the trimmed text before the
		    // next '&' into tempStr, and the final pass finds none and does nothing.
		    for (int i=0; i<Lib.Comm.occurs(s00,"&")+1; i++)
		    {
  		        int n3=s01.IndexOf("&");
  	      	        if (n3>-1)
			{
			    string s5=s01.Substring(0, n3).Trim();
			      	// One pair of surrounding quotes is dropped from each piece, so '"ab" & "cd"'
			      	// yields 'abcd'.
			      	if ((s5.Length>1) && ((s5[0]=='"') & (s5[s5.Length-1]=='"')))
				{
				    s5=s5.Substring(1,s5.Length-2);
				}
			        tempStr = tempStr + s5;
			        s01=s01.Substring(n3+1, s01.Length-n3-1).Trim();
  			}
		    }
		    if ((s01.Length>1) && ((s01[0]=='"') && (s01[s01.Length-1]=='"')))
		    {
		        s01=s01.Substring(1, s01.Length-2);
		    }
		    sRes=tempStr+ s01;
	      }
	      // Arithmetic runs only on the last piece, kept behind the joined pieces: '"Sum " & 2+3'
	      // gives 'Sum 5'. arifmetic returns its input unchanged when it holds characters other
	      // than digits, spaces, parentheses, commas and + - * /.
	      if (s01.IndexOf("+")>-1)
	      {
                    sRes=tempStr+ arifmetic(s01);
	      }
	      if (s01.IndexOf("-")>-1)
	      {
                    sRes=tempStr+ arifmetic(s01);
	      }
	      // A comparison replaces the whole result with ИСТИНА or ЛОЖЬ, so text gathered from '&'
	      // pieces is not kept. One pair of outer parentheses is removed first, and the sides are
	      // split at the first top-level '='.
	      if (s01.IndexOf("=")>-1)
	      {
                    string s6=s01;
                    if ((s6[0]=='(') & (s6[s6.Length-1]==')'))
		        {
		            s6=s6.Substring(1,s6.Length-2);
	   	        }
                    string s4=Lib.Comm.a_get_param(s6,1,"=");
                    string s5=Lib.Comm.a_get_param(s6+"=",2,"=");
                    bool bln3=false;
                    // While the left side starts with a quote, its first and last characters are
                    // removed; the right side keeps its quotes and spaces, so the test is an exact
                    // match of what remains.
                    while ((s4.Length>1) && (!bln3))

                    {
                        if ((s4[0]=='"'))
                        {
                            s4=s4.Substring(1,s4.Length-2);
                        }
                        else
                        {
                            bln3=true;
                        }
                    }
                    if (s4==s5)
                    {
                        sRes="ИСТИНА";
                    }
                    else
                    {
                        sRes="ЛОЖЬ";
                    }
	      }
              // '<>' uses the same parsing with the opposite test; its else keeps '>' and '<' from
              // reading it again.
              if (s01.IndexOf("<>")>-1)
              {
                  string s6=s01;
                  if ((s6[0]=='(') & (s6[s6.Length-1]==')'))
                  {
                      s6=s6.Substring(1,s6.Length-2);
                  }
                  string s4=Lib.Comm.a_get_param(s6,1,"<>");
                  string s5=Lib.Comm.a_get_param(s6+"<>",2,"<>");
                  bool bln3=false;
                  while ((s4.Length>1) && (!bln3))
                  {
                      if ((s4[0]=='"'))
                      {
                          s4=s4.Substring(1,s4.Length-2);
                      }
                      else
                      {
                          bln3=true;
                      }
                  }
                  if (s4!=s5)
                  {
                      sRes="ИСТИНА";
                  }
                  else
                  {
                      sRes="ЛОЖЬ";
                  }

              }
              else
              {
              if (s01.IndexOf(">")>-1)
              {
                  string s6=s01;
                  if ((s6[0]=='(') & (s6[s6.Length-1]==')'))
                  {
                      s6=s6.Substring(1,s6.Length-2);
                  }
                  string s4=Lib.Comm.a_get_param(s6,1,">");
                  string s5=Lib.Comm.a_get_param(s6+">",2,">");
                  bool bln3=false;
                  while ((s4.Length>1) && (!bln3))

                  {
                      if ((s4[0]=='"'))
                      {
                          s4=s4.Substring(1,s4.Length-2);
                      }
                      else
                      {
                          bln3=true;
                      }
                  }
                  if (Convert.ToDouble(s4.Trim())>Convert.ToDouble(s5.Trim()))
                  {
                      sRes="ИСТИНА";
                  }
                  else
                  {
                      sRes="ЛОЖЬ";
                  }
              }
              if (s01.IndexOf("<")>-1)
              {
                  string s6=s01;
                  if ((s6[0]=='(') & (s6[s6.Length-1]==')'))
                  {
                      s6=s6.Substring(1,s6.Length-2);
                  }
                  string s4=Lib.Comm.a_get_param(s6,1,"<");
                  string s5=Lib.Comm.a_get_param(s6+"<",2,"<");
                  bool bln3=false;
                  while ((s4.Length>1) && (!bln3))
                  {
                      if ((s4[0]=='"'))
                      {
                          s4=s4.Substring(1,s4.Length-2);
                      }
                      else
                      {
                          bln3=true;
                      }
                  }
                  if (Convert.ToDouble(s4.Trim())<Convert.ToDouble(s5.Trim()))
                  {
                    sRes="ИСТИНА";
                  }
                  else
                  {
                    sRes="ЛОЖЬ";
                  }
              }
             }
             return sRes;
        }
      /// <summary>
      /// Returns the 1-based position of the first arrExclFunc entry, in array order rather than
      /// text order, that appears followed by '(', or -1 when none does. Example: 'ДЕНЬ(x)+ГОД(y)'
      /// gives 4, since ГОД comes earlier in the array. The bound 11 matches the array length and
      /// must grow with it.
      /// </summary>
      public static int exclFunc(string str)
      {
            int iRes = -1;
            for (int i=0;i<11;i++)
            {
              if ((str.IndexOf(Lib.Comm.arrExclFunc[i]+"(")>-1) & (iRes==-1))
              {
                  iRes = i+1;
              }
            }
            return iRes;
        }
        /// <summary>
        /// Counts occurrences of substr, stepping one character past each match start, so
        /// overlapping matches count: occurs('aaa', 'aa') is 2.
        /// </summary>
        public static int occurs(string str,string substr)
        {
        	int iRes=0;
          string sTemp=str;
              while (sTemp.IndexOf(substr)>-1)
              {
           	iRes=iRes+1;
            	sTemp=sTemp.Substring(sTemp.IndexOf(substr)+ 1);
              }
                return iRes;
        }

     /// <summary>
     /// Returns the month name for month 0..12, from the second row when padezh is true; index 0
     /// holds 'пусто' for an empty month. Values outside 0..12 throw IndexOutOfRangeException.
     /// </summary>
     public static string mprop(int month, bool padezh)
    {
     string[,] m1=new string[,] {
	    {"пусто", "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь"},
	    {"пусто", "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"}};

	return m1[Convert.ToInt32(padezh),month];
    }
   /// <summary>
   /// True when nothing but double quotes and spaces is present: '" "' and '' both give true.
   /// </summary>
   public static bool epusto(string param)
    {
    bool res=false;
    string s1=param.Replace("\"","").Trim();
    if (s1=="")
    {
      res=true;
    }
    return res;
    }
   /// <summary>
   /// param is 'date;code': code '0' gives the long date without its last three characters, '4' the
   /// short date, both in the current culture. Any other code, an empty date or '""' gives ''.
   /// Without a ';' the date field is empty too, since a_get_param needs a separator after it.
   /// </summary>
   public static string dateprop(string param)
   {
    string d1=a_get_param(param,1,";");
    string m1=a_get_param(param+";",2,";");
    string res="";

    if ((d1!="") && (d1!="\"\""))
    {
      DateTime d2 = Convert.ToDateTime(d1);
      if ((m1.Trim()=="0"))
		{
      	res = d2.ToLongDateString();
      	res = res.Substring(0,res.Length-3);
		}
		if ((m1.Trim()=="4"))
		{
      	res = d2.ToShortDateString();
		}
    }
    return res;
   }

    /// <summary>
    /// Builds 'day/month/god' and parses it with Convert.ToDateTime, so which part is read as the
    /// day depends on the current culture; returns that culture's short date text.
    /// </summary>
    public static string dateFromInt(string god, string month, string day)
    {
    return Convert.ToDateTime(day + "/" + month + "/" + god).ToShortDateString();
    }

   /// <summary>
   /// Rewrites the first ЕПУСТО(...) call as ИСТИНА or ЛОЖЬ, unquoted, through epusto on its
   /// argument text; Replace swaps every identical copy of that call, while a different second call
   /// waits for a later invocation.
   /// </summary>
   public static string replace_ep(string s)
   {
   string res=s;
   int i=res.IndexOf("ЕПУСТО(");
   if (i>-1)
   {
     string s1=grabFunc(res,"ЕПУСТО",'(',')',"");
     string s2=grabFunc(s1,"",'(',')',"");
     // Drops the parentheses that grabFunc returns around the argument.
     s2=s2.Substring(1,s2.Length-2);
     string s3="";
     if (epusto(s2))
     {
      s3="ИСТИНА";
     }
     else
     {
      s3="ЛОЖЬ";
     }
     res=res.Replace(s1,s3);
   }
   return res;
   }
   /// <summary>
   /// Rewrites the first ДАТАПРОП(...) call with dateprop's result in double quotes. The scan
   /// counts parenthesis depth from 1 after the opening '(' until it returns to 0, leaving m on the
   /// matching ')'; if the text ends first, m stops at the last character. Example: 'ДАТАПРОП(x;0)'
   /// gives m = 12 and sPar 'x;0'.
   /// </summary>
   public static string replace_dp(string s)
   {
   string res=s;
   int i=res.IndexOf("ДАТАПРОП(");
   if (i>-1)
   {
    int j=1;
    int m=i+9;
     while ((j>0) & (m<res.Length-1))
     {
      m=m+1;
      if (res[m]=='(') j=j+1;
      if (res[m]==')') j=j-1;
     }
     // sPar first holds the argument text; it is then reused for the whole call text that Replace
     // swaps out.
     string sPar=res.Substring(i+9,m-i-9);
     string sRes=dateprop(sPar);
     sPar=res.Substring(i,m-i+1);
     res=res.Replace(sPar,"\""+sRes+"\"");
   }
   return res;
   }

  /// <summary>
  /// Same scan as replace_dp for 'СУММАПРОП(', which is ten characters long; the raw argument text
  /// goes to summaprop, so it must be digits only, and the words come back in double quotes.
  /// </summary>
  public static string replace_sp(string s)
   {
   string res=s;
   int i=res.IndexOf("СУММАПРОП(");
   if (i>-1)
   {
    int j=1;
    int m=i+10;
     while ((j>0) & (m<res.Length-1))
     {
      m=m+1;
      if (res[m]=='(') j=j+1;
      if (res[m]==')') j=j-1;
     }
     string sPar=res.Substring(i+10,m-i-10);
     string sRes = summaprop(sPar);
     sPar=res.Substring(i,m-i+1);
     res=res.Replace(sPar,"\""+sRes+"\"");
   }
   return res;
   }

  /// <summary>
  /// Rewrites the first МЕСЯЦПРОП2(month;flag) call, found case-insensitively through ToUpper, as
  /// the quoted month name from mprop. The depth scan starts at the '(' itself (i + 10), and sPar
  /// starts just after it (i + 11).
  /// </summary>
  public static string replace_mp(string s)
   {
   string res=s;
   int i=res.ToUpper().IndexOf("МЕСЯЦПРОП2(");
   if (i>-1)
   {
    int j=1;
    int m=i+10;
     while ((j>0) & (m<res.Length-1))
     {
      m=m+1;
      if (res[m]=='(') j=j+1;
      if (res[m]==')') j=j-1;
     }
     string sPar=res.Substring(i+11,m-i-11);
     string s1=a_get_param(sPar+";",1,";");
     // A quoted month loses its first and last characters for each leading quote; an empty '""'
     // becomes month 0, which mprop maps to 'пусто'.
     if (s1!="\"\"")
     {
     while (s1[0]=='"') s1=s1.Substring(1,s1.Length-2);
     }
     else
     {
     s1="0";
     }
     string s2=a_get_param(sPar+";",2,";").Trim();
     // Only the exact text ИСТИНА as second argument selects the second mprop row; anything else,
     // an empty field included, selects the first.
     string sRes = mprop(Convert.ToInt32(s1),s2=="ИСТИНА");
     sPar=res.Substring(i,m-i+1);
     res=res.Replace(sPar,"\""+sRes+"\"");
   }
   return res;
   }

   /// <summary>
   /// Rewrites the first ИНН(number;kpp) call with INN's result, without quotes. Substring(4, ...)
   /// cuts the four characters 'ИНН(' and the final ')'. The kpp is read from s1 + ';' so the last
   /// field is reachable, but the number is read from s1 itself, so a call with no ';' gives an
   /// empty number and INN returns ' '.
   /// </summary>
   public static string replace_inn(string s)
   {
   string res=s;
   int i=res.IndexOf("ИНН(");
   if (i>-1)
   {
     string s1=grabFunc(res,"ИНН",'(',')',"");
     s1=s1.Substring(4,s1.Length-5);
     string s2=a_get_param(s1,1,";");
     string s3=a_get_param(s1+";",2,";");
     res=res.Replace("ИНН("+s1+")",INN(s2,s3));
   }
   return res;
   }

   /// <summary>
   /// Returns field nNumber (1-based) of cList split by cSeparator, where separators inside single
   /// quotes, double quotes or a balanced parenthesis group do not split. Only fields followed by a
   /// separator are reachable: nNumber may not exceed occurs(cList, cSeparator), so callers append
   /// the separator to read the last field; otherwise the result is ''. Example: ('f(a;b);c;', 2,
   /// ';') gives 'c', and field 1 is 'f(a;b)'.
   /// </summary>
   public static string a_get_param(string cList, int nNumber, string cSeparator)
    {
        string Result = "";
        if (cList.Length>0 && nNumber>0 && nNumber <= occurs(cList,cSeparator))
        {
            string clst = cList;
            for (int i = 0; i < nNumber; i++)
            {
                int n1 = clst.IndexOf(cSeparator);
                if (n1 != -1)
                {
                    // Each outer pass builds one field in Result and leaves clst at the text after
                    // that field's separator; Result is reset here, so only the last pass's field
                    // is returned.
                    Result="";
                    int ind, ind0, ind1;
                    // The candidate is clst up to n1. If it holds a quote or '(' whose group is
                    // not closed before n1, n1 is pushed to the next separator and the candidate
                    // is examined again; when closed, text through the group's end moves into
                    // Result and clst and n1 restart from there. The loop ends after a pass whose
                    // candidate holds no quote or '(', which also consumes the separator.
                    do
                    {
                                                ind = clst.Substring(0, n1).IndexOf("'");
                                                ind0 = clst.Substring(0, n1).IndexOf("(");
                                                ind1 = clst.Substring(0, n1).IndexOf("\"");
                                                // Plain text: append it and step over the whole
                                                // separator, so multi-character separators like '<>'
                                                // work here.
                                                if (ind == -1 && ind1 == -1 && ind0 == -1)
                                                {
                                                    Result += clst.Substring(0, n1);
                                                    clst = clst.Substring(n1 + cSeparator.Length);
                                                }
                                                if (ind > -1 && ind1 == -1 && ind0 == -1)
                                                {
                                                    // An even number of single quotes means every quoted
                                                    // run closes before the separator; text through the
                                                    // last quote moves to Result and the rest is
                                                    // examined again.
                                                    if (Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2))
                                                    {
                                                        Result += clst.Substring(0, clst.Substring(0, n1).LastIndexOf("'") + 1);
                                                        clst = clst.Substring(clst.Substring(0, n1).LastIndexOf("'") + 1);
                                                        n1 = clst.IndexOf(cSeparator);
                                                    }
                                                    else
                                                    {
                                                        // Odd count with no later separator: take the
                                                        // candidate and keep the separator at the start of
                                                        // clst, so the next pass sees an empty candidate and
                                                        // consumes it.
                                                        if (clst.Substring(n1 + 1).IndexOf(cSeparator) == -1)
                                                        {
                                                            Result += clst.Substring(0, n1);
                                                            clst = clst.Substring(n1);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                            // Otherwise the candidate is extended through the
                                                            // next separator; clst.Substring(n1 + 1) looks one
                                                            // character past the current one.
                                                            n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                    }
                                                }
                                                if(ind == -1 && ind1 > -1 && ind0 == -1)
                                                {
                                                    // A candidate ending in '"' is taken whole;
                                                    // otherwise an even count of double quotes takes it
                                                    // up to its last quote, and an odd count extends it
                                                    // to the next separator.
                                                    if(clst.Substring(0, n1)[clst.Substring(0, n1).Length - 1] != '"')
                                                    if (Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2))
                                                    {
                                                        Result += clst.Substring(0, clst.Substring(0, n1).LastIndexOf("\"") + 1);
                                                        clst = clst.Substring(clst.Substring(0, n1).LastIndexOf("\"") + 1);
                                                        n1 = clst.IndexOf(cSeparator);
                                                    }
                                                    else
                                                    {
                                                    n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                    }
                                                    else
                                                    {
                                                        Result += clst.Substring(0, clst.Substring(0, n1).LastIndexOf("\"")+1);
                                                        clst = clst.Substring(clst.Substring(0, n1).LastIndexOf("\"") + 1);
                                                        n1 = clst.IndexOf(cSeparator);
                                                    }
                                                }
                                                if(ind == -1 && ind1 == -1 && ind0 > -1)
                                                {
                                                    // grabFunc with an empty name returns the first '('
                                                    // group through its balancing ')', or '' if it does
                                                    // not close inside the candidate; ind0 plus its
                                                    // length is the index just past the ')'. For
                                                    // 'f(a;b);c;', the candidate 'f(a' gives '' and is
                                                    // extended to 'f(a;b)', which is then taken.
                                                    string temp1 = grabFunc(clst.Substring(0, n1), "", '(', ')', "");
                                                    if (temp1 != "")
                                                    {
                                                        Result += clst.Substring(0, ind0+temp1.Length);
                                                        clst = clst.Substring(ind0 + temp1.Length);
                                                        n1 = clst.IndexOf(cSeparator);
                                                    }
                                                    else
                                                    {
                                                    n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                    }

                                                }
                                                if (ind == -1 && ind1 > -1 && ind0 > -1)
                                                {
                                                    // With both markers present, whichever comes first
                                                    // decides: a leading '(' uses the group rule, a
                                                    // leading quote takes the candidate only when the
                                                    // double quotes pair up and the '(' and ')' counts
                                                    // match.
                                                    if (ind0 < ind1)
                                                    {
                                                        string temp1 = grabFunc(clst.Substring(0, n1), "", '(', ')', "");
                                                        if (temp1 != "")
                                                        {
                                                            Result += clst.Substring(0, ind0+temp1.Length);
                                                            clst = clst.Substring(ind0 + temp1.Length);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                        n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                    }
                                                    else
                                                        if (Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2) && occurs(clst.Substring(0, n1), "(") == occurs(clst.Substring(0, n1), ")"))
                                                        {
                                                            Result += clst.Substring(0, n1);
                                                            clst = clst.Substring(n1);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                        n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                }
                                                if (ind > -1 && ind1 == -1 && ind0 > -1)
                                                {
                                                    // Same rule with single quotes in place of double
                                                    // quotes.
                                                    if (ind0 < ind)
                                                    {
                                                        string temp1 = grabFunc(clst.Substring(0, n1), "", '(', ')', "");
                                                        if (temp1 != "")
                                                        {

                                                            Result += clst.Substring(0, ind0+temp1.Length);
                                                            clst = clst.Substring(ind0 + temp1.Length);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                            n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                    }
                                                    else
                                                        if (Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2) && occurs(clst.Substring(0, n1), "(") == occurs(clst.Substring(0, n1), ")"))
                                                        {
                                                            Result += clst.Substring(0, n1);
                                                            clst = clst.Substring(n1);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                            n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                }
                                                if (ind > -1 && ind1 > -1 && ind0 == -1){
                                                    // Both quote kinds must have even counts before the
                                                    // candidate is taken.
                                                    if (Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2) && Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2))
                                                    {
                                                        Result += clst.Substring(0,n1);
                                                        clst = clst.Substring(n1);
                                                        n1 = clst.IndexOf(cSeparator);
                                                    }
                                                    else
                                                    {
                                                        n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                    }
                                                }
                                                if (ind > -1 && ind1 > -1 && ind0 > -1)
                                                {
                                                    // '(' first uses the group rule; otherwise the
                                                    // single-quote, double-quote and parenthesis checks
                                                    // must all hold.
                                                    if (ind0 < ind1 && ind0 < ind)
                                                    {
                                                        string temp1 = grabFunc(clst.Substring(0, n1), "", '(', ')', "");
                                                        if (temp1 != "")
                                                        {
                                                            Result += clst.Substring(0, ind0+temp1.Length);
                                                            clst = clst.Substring(ind0 + temp1.Length);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                            n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                    }
                                                    else
                                                        if (Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "'")) / 2) && Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2 == Math.Round(Convert.ToDouble(occurs(clst.Substring(0, n1), "\"")) / 2) && occurs(clst.Substring(0, n1), "(") == occurs(clst.Substring(0, n1), ")"))
                                                        {
                                                            Result += clst.Substring(0, n1);
                                                            clst = clst.Substring(n1);
                                                            n1 = clst.IndexOf(cSeparator);
                                                        }
                                                        else
                                                        {
                                                        n1 += clst.Substring(n1 + 1).IndexOf(cSeparator) + 1;
                                                        }
                                                }
                    } while (ind != -1 || ind1 != -1 || ind0 != -1);
                }
            }

        }
        return Result;
    }

        /// <summary>
        /// Another splitter returning field nNumber of cList: each pass takes the text before the
        /// next separator, and when that text opens a single-quoted run or a parenthesis it grows
        /// the field across further separators until the quotes pair up or the group closes. The
        /// quote branches step exactly one character past the field, the plain branch past the
        /// whole separator. A missing separator before the requested field gives '', so the last
        /// field also needs a trailing separator.
        /// </summary>
        public static string a_get_param1(string cList, int nNumber, string cSeparator)
        {
            string iRes = cList;
            string sRes = "";
            string tempStr1 = "";
            string tempStr2 = "";
            string tempStr3 = "";
            if (iRes.Length == 0)
            {
                sRes = "";
            }
            else
            {
                if (nNumber <= 0)
                {
                    sRes = "";
                }
                else
                {
                    int n1 = 0;
                    int n2 = 0;
                    int n3 = 0;
                    int n4 = 0;
                    int n5 = 0;
                    int n6 = 0;
                    for (int i = 0; i < nNumber; i++)
                    {
                        n1 = iRes.IndexOf(cSeparator);
                        if (n1 > -1)
                        {
                            n2 = iRes.Substring(0, n1).IndexOf("(");
                            // No '(' before the separator: a plain field, or, when a single quote
                            // is present, the quote-growing loop below.
                            if (n2 == -1)
                            {
                                n3 = iRes.Substring(0, n1).IndexOf("'");
                                if (n3 == -1)
                                {
                                    sRes = iRes.Substring(0, n1);
                                    iRes = iRes.Substring(n1 + cSeparator.Length);
                                }
                                else
                                {
                                    bool bln4 = false;
                                    tempStr1 = iRes.Substring(0, n1);
                                    while (!bln4)
                                    {
                                        tempStr2 = tempStr1.Substring(n3, tempStr1.Length - n3);
                                        double d1 = 0;
                                        for (int j = 0; j < tempStr2.Length; j++)
                                        {
                                            if (tempStr2[j] == '\'')
                                            {
                                                d1 = d1 + 1;
                                            }
                                        }
                                        // The field is complete when the single quotes from the
                                        // first one onward are even; otherwise the text up to the
                                        // next separator is appended and the test repeats. The
                                        // field and the character after it are then removed from
                                        // iRes.
                                        if (((d1 / 2) == Math.Round(d1 / 2)))
                                        {
                                            iRes = iRes.Substring(tempStr1.Length + 1,
                                                                  iRes.Length - tempStr1.Length - 1);
                                            sRes = tempStr1;
                                            bln4 = true;
                                        }
                                        else
                                        {
                                            tempStr3 = iRes.Substring(n1 + 1, iRes.Length - n1 - 1);
                                            n6 = tempStr3.IndexOf(cSeparator);
                                            tempStr1 = tempStr1 + cSeparator + tempStr3.Substring(0, n6);
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // A '(' is present: a parity test on the double quotes before it
                                // chooses between the group rule and the quoted-text rule.
                                if (occurs(iRes.Substring(0, n2), "\"") / 2 == Math.Round(occurs(iRes.Substring(0, n2), "\"") / 2d))
                                {
                                    n3 = iRes.Substring(0, n1).IndexOf("'");
                                    if (n3 == -1)
                                    {
                                        // Group rule: the balanced group from '(' is kept whole,
                                        // and the field runs on from its end to the next
                                        // separator.
                                        tempStr3 = grabFunc(iRes.Substring(n2), "", '(', ')', "");
                                        tempStr1 = iRes.Substring(iRes.IndexOf(tempStr3) + tempStr3.Length);
                                        n3 = tempStr1.IndexOf(cSeparator);
                                        if (n3 > -1)
                                        {
                                            sRes = iRes.Substring(0, n2) + tempStr3 + tempStr1.Substring(0, n3);
                                            iRes = iRes.Substring(n2 + tempStr3.Length + n3 + cSeparator.Length);
                                        }
                                    }
                                    else
                                    {
                                        bool bln4 = false;
                                        tempStr1 = iRes.Substring(0, n1);
                                        while (!bln4)
                                        {
                                            tempStr2 = tempStr1.Substring(n3, tempStr1.Length - n3);
                                            double d1 = 0;
                                            for (int j = 0; j < tempStr2.Length; j++)
                                            {
                                                if (tempStr2[j] == '\'')
                                                {
                                                    d1 = d1 + 1;
                                                }
                                            }
                                            if (((d1 / 2) == Math.Round(d1 / 2)))
                                            {
                                                iRes = iRes.Substring(tempStr1.Length + 1, iRes.Length - tempStr1.Length - 1);
                                                sRes = tempStr1;
                                                bln4 = true;
                                            }
                                            else
                                            {
                                                tempStr3 = iRes.Substring(n1 + 1, iRes.Length - n1 - 1);
                                                n6 = tempStr3.IndexOf(cSeparator);
                                                tempStr1 = tempStr1 + cSeparator + tempStr3.Substring(0, n6);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    n4 = iRes.Substring(0, n1).IndexOf("\"");
                                    if (n4 == -1)
                                    {
                                        sRes = iRes.Substring(0, n1);
                                        iRes = iRes.Substring(n1 + cSeparator.Length);
                                    }
                                    else
                                    {
                                        bool bln4 = false;
                                        tempStr1 = iRes.Substring(0, n1);
                                        while (!bln4)
                                        {
                                            tempStr2 = tempStr1.Substring(n4, tempStr1.Length - n4);
                                            double d1 = 0;
                                            for (int j = 0; j < tempStr2.Length; j++)
                                            {
                                                if (tempStr2[j] == '\'')
                                                {
                                                    d1 = d1 + 1;
                                                }
                                            }
                                            if (((d1 / 2) == Math.Round(d1 / 2)))
                                            {
                                                iRes = iRes.Substring(tempStr1.Length + 1, iRes.Length - tempStr1.Length - 1);
                                                sRes = tempStr1;
                                                bln4 = true;
                                            }
                                            else
                                            {
                                                tempStr3 = iRes.Substring(n1 + 1, iRes.Length - n1 - 1);
                                                n5 = tempStr3.IndexOf(cSeparator);
                                                tempStr1 = tempStr1 + cSeparator + tempStr3.Substring(0, n5);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            sRes = "";
                        }
                    }
                }
            }
            return sRes;
        }

  	 /// <summary>
  	 /// Rewrites an IIF expression into the local syntax: .T. and .F. become ИСТИНА and ЛОЖЬ, every
  	 /// comma, even one inside quoted text, becomes ';', and IIF becomes ЕСЛИ. Example:
  	 /// 'IIF(x=1,.T.,.F.)' gives 'ЕСЛИ(x=1;ИСТИНА;ЛОЖЬ)'. Text without 'IIF' is returned as is.
  	 /// </summary>
  	 public static string convert(string str)
  	 {
    		string res=str;
 		if (str.IndexOf("IIF")>-1)
 		{
   			res=str;
   			res = res.Replace(".T.","ИСТИНА");
   			res = res.Replace(".F.","ЛОЖЬ");

   			res = res.Replace(",",";");
   			res = res.Replace("IIF","ЕСЛИ");
 		}
   		return res;

  	 }

/// <summary>
/// Returns the first occurrence of fName + Delim1 together with everything up to its balancing
/// Delim2, or '' when fName + Delim1 is absent or never closes. With an empty fName this is the
/// first Delim1 group itself. Example: ('x+ГОД(a(b))+1', 'ГОД', '(', ')', '') gives 'ГОД(a(b))'.
/// Delim3 is read only when both delimiters are the same character.
/// </summary>
public static string grabFunc( string str,string fName,char Delim1,char Delim2,string Delim3)	{
	string sRes="";
	string sTemp="";
	string sTemp1="";
	string sTemp2="";
	int n=1;
	int m=0;
	int m1=0;
	int m2=str.IndexOf(fName+Delim1);


	if (m2> -1)
	{
		sTemp=str.Substring(m2+fName.Length+1);
		// Depth starts at 1 for the opening Delim1, and m ends one past the matching Delim2; in
		// the example sTemp is 'a(b))+1' and m stops at 5.
		if (Delim1!=Delim2)
		{
			// подготовительные работы
			while (n>0 & m<sTemp.Length)
			{
				if (sTemp[m]==Delim1)
				{
					n=n+1;
				}
				if (sTemp[m]==Delim2)
				{
					n=n-1;
				}
				m=m+1;
			}
			// Running off the end with depth still above 0 means no match.
			if ((m==sTemp.Length) & (n>0))
			{
				sRes="";
			}
			else
			{
				// Length is the name, the opening delimiter and m characters: 3 + 1 + 5 = 9 in the
				// example.
				sRes = str.Substring(m2, m+fName.Length+1);
			}
		}
		else
		{
			// открывающая и закрывающая скобки идентичны
			sTemp1=sTemp;
			sTemp2 = "";
			double k1=1;
			while (k1/2==Math.Round(k1/2))
			{
				// определение окончания строки - первого разделителя
				m1 = sTemp.IndexOf(Delim3);
				// "обрезание" части строки str с конца до первого разделителя
				sTemp1 = sTemp2+ sTemp.Substring(0, m1-1);
				// "оставление" части строки str с первого разделителя до конца
				sTemp = sTemp.Substring(m1-1);
				// определение количества скобок
				k1 = occurs(sTemp1, Delim1+"");
				if (k1/2==Math.Round(k1/2))
				{
					sRes=sTemp1;
				}
				else
				{
					sTemp2 = sTemp2+ sTemp1;
				}
			}

		}
		return sRes;
	}
	else
	{
		return "";
	}
}


   /// <summary>
   /// Within the first call (by arrExclFunc order) in str1, doubles every double quote inside each
   /// quoted argument's inner text, and applies that change wherever the same text occurs in str1.
   /// Example: ЕСЛИ(x;"a"b";c) becomes ЕСЛИ(x;"a""b";c). Arguments holding '&amp;' or '(' are left
   /// alone.
   /// </summary>
   public static string replInner(string str1)
   {
     string sRes = str1;
     string str = "a";
     int i = 1;
     if (Lib.Comm.exclFunc(str1)>0)
     {
      string fName = Lib.Comm.arrExclFunc[Lib.Comm.exclFunc(str1)-1];
      string trueStr = Lib.Comm.grabFunc(str1,fName,'(',')',"");
      // Walks arguments 1, 2, ... until a_get_param returns '', which happens after the last one
      // or at an empty argument; str is set to 'a' only to keep the loop going.
      while (str!="")
      {
         str = Lib.Comm.a_get_param(trueStr.Substring(fName.Length+1,trueStr.Length-fName.Length-2)+";",i,";");
         if (str!="")
         {
            str = str.Trim();
            // A quoted argument is reduced to the text between its first and last quote; a lone
            // quote becomes ''.
            if (str[0]=='"')
            {
		if (str.Length>1)
		{
	               str = str.Substring(1, str.LastIndexOf("\"")-1);
		}
		else
		{
			str="";
		}
            }
            if ((str!="") && (str.IndexOf("&")==-1) && (str.IndexOf("(")==-1))
            {
               string tempStr = str.Replace("\"","\"\"");
               sRes = sRes.Replace(str,tempStr);
	   }
	   else
	    {
		   str = "a";
	    }
	  }
          i=i+1;
	}
     }
     return sRes;
   }
    /// <summary>
    /// Returns item num (1-based) of arr as a string, or '' when arr is shorter; num must be at
    /// least 1, and items must be strings for the cast.
    /// </summary>
    public static string sel(int num,ArrayList arr, string s)
   {
     string sRes;
     if (arr.Count>=num)
       sRes=(string) arr[num-1];
     else
       sRes="";
     return sRes;
   }

  /// <summary>
  /// True when the character at i is a digit or one of ( ) space / * + - ,; a '.' is not in the
  /// set.
  /// </summary>
  private static bool ar_dop(string str,int i)
  {
  bool bRes=false;
  bRes = bRes || (str[i]=='(') ||
	         (str[i]==')') ||
	         (str[i]==' ') ||
	         (str[i]=='/') ||
	         (str[i]=='*') ||
	         (str[i]=='+') ||
	         (str[i]=='-') ||
	         (str[i]==',') ||
	         Char.IsDigit(str,i);
  return bRes;
  }
  public static string arifmetic(string data)
       {
          string str0=data.Replace(" ","");
          bool bln=true;
          for (int i=0;i<str0.Length; i++)
          {
            if (!ar_dop(str0,i))
            {
            	bln=false;
            }
          }
          if (bln)
          {
	    // Each pass replaces the first '(' group, and every identical copy of it, with the value
	    // of its inside, so '(1+2)*3' becomes '3*3'.
	    while (str0.IndexOf("(")>-1)
            {
               string str1 = Lib.Comm.grabFunc(str0,"",'(',')',"");
               str0 = str0.Replace(str1,arifmetic(str1.Substring(1,str1.Length-2)));
            }

	    // умножение+деление ПЕРВЫМ ПРИОРИТЕТОМ
	    int n1 = str0.LastIndexOf("*");
	    int n2 = str0.LastIndexOf("/");
	    int n3=0;
            int n4=0;
            int n5;
            // n5 is the rightmost '*' or '/', so these operators are applied from right to left:
            // '2*3*4' first becomes '2*12', then '24'.
            if (n1>n2)
            {
               n5=n1;
            }
            else
            {
               n5=n2;
            }
            while (n5>-1)
	    {
               n3 = n5-1;
               bool bln1=true;
               // Left operand: walk back to the previous operator, or the start, and begin just
               // after it.
               while ((n3>0) && (bln1))
               {
                  if ((str0[n3]=='+') || (str0[n3]=='-') || (str0[n3]=='*') || (str0[n3]=='/'))
                  {
                     bln1=false;
                  }
                  if (bln1)
                  {
                     n3=n3-1;
                  }
	      }
               if (!bln1)
               {
                  n3=n3+1;
               }
               string str1 = str0.Substring(n3,n5-n3);
               n4 = n5+1;
               bln1=true;
               // Right operand: walk forward to the next operator or the last character.
               while ((n4<str0.Length-1) && (bln1))
               {
                  if ((str0[n4]=='+') || (str0[n4]=='-') || (str0[n4]=='*') || (str0[n4]=='/'))
                  {
                     bln1=false;
                  }
                  if (bln1)
                  {
                     n4=n4+1;
                  }
               }
	       if (!bln1)
               {
                  n4=n4-1;
               }
            // первое не операторное число после оператора
	       string str2 = str0.Substring(n5+1,n4-n5);
 	       string str3;
	       if (str0[n5]=='*')
	       {
                  str3 = System.Convert.ToString(System.Convert.ToDouble(str1)* System.Convert.ToDouble(str2));
               }
               else
               {
                  str3 = System.Convert.ToString(System.Convert.ToDouble(str1)/System.Convert.ToDouble(str2));
               }
	       // The operand-operator-operand text is replaced by the result everywhere it occurs,
	       // then the next rightmost '*' or '/' is found.
	       str0 = str0.Replace(str0.Substring(n3,n4-n3+1),str3);
            // продолжение поиска операторов *,/
               n1 = str0.LastIndexOf("*");
	       n2 = str0.LastIndexOf("/");
               if (n1>n2)
               {
                  n5=n1;
               }
               else
               {
                  n5=n2;
               }
            }
	    // сложение+вычитание ВТОРЫМ ПРИОРИТЕТОМ
	    n1 = str0.LastIndexOf("+");
	    // Plus and minus phase, again starting from the rightmost operator.
	    n2 = str0.LastIndexOf("-");
            if (n1>n2)
            {
               n5=n1;
            }
            else
            {
               n5=n2;
            }
              // Continues while an operator remains, except when the only one left is a leading
              // sign, so '-5' stays as it is.
              while (n5>-1 && ((Lib.Comm.occurs(str0,"+") + Lib.Comm.occurs(str0,"-") > 1) || ((str0[0]!='+')&(str0[0]!='-'))))
	    {
               // Adjacent signs are folded first: '--' and '++' become '+', '+-' and '-+' become
               // '-'.
               while (str0.IndexOf("--")>-1)
               {
                  str0 = str0.Substring(0,str0.IndexOf("--")) + "+" +str0.Substring(str0.IndexOf("--")+2);
               }
               while (str0.IndexOf("++")>-1)
               {
                  str0 = str0.Substring(0,str0.IndexOf("++")) + "+" +str0.Substring(str0.IndexOf("++")+2);
               }
               while (str0.IndexOf("+-")>-1)
               {
                  str0 = str0.Substring(0,str0.IndexOf("+-")) + "-" +str0.Substring(str0.IndexOf("+-")+2);
               }
               while (str0.IndexOf("-+")>-1)
               {
                  str0 = str0.Substring(0,str0.IndexOf("-+")) + "-" +str0.Substring(str0.IndexOf("-+")+2);
               }
               n1 = str0.LastIndexOf("+");
	       n2 = str0.LastIndexOf("-");
               if (n1>n2)
               {
                  n5=n1;
               }
               else
               {
                  n5=n2;
               }
               bool bln1=true;
               bool bln2=true;
               n3 = n5-1;
               // Left operand: walk back from the operator; after passing another operator, the
               // first digit met stops the walk, so str1 keeps any signs in front of the left
               // number.
               while ((n3>-1) && (bln2))
               {
                  if ((str0[n3]=='+') || (str0[n3]=='-') || (str0[n3]=='*') || (str0[n3]=='/'))
                  {
                     bln1=false;
                  }
                  if ((!bln1) & Char.IsDigit(str0,n3))
                  {
                     bln2=false;
                  }
                  if (bln2)
                  {
                     n3=n3-1;
                  }
                  else
                  {
                     n3=n3+1;
                  }
               }
               string str1;
               if (n3==-1)
               {
                  n3=0;
                  str1 = str0.Substring(n3,n5-n3);
               }
               else
               {
                  str1 = str0.Substring(n3,n5-n3);
               }
               // Signs in str1 are folded: '+' characters are dropped, and an odd number of '-'
               // leaves one leading '-', an even number none.
               int n6 = str1.LastIndexOf("+");
               str1=str1.Replace("+","");
               n6=str1.LastIndexOf("-");
               int n7 = Lib.Comm.occurs(str1,"-");
               if (n6>-1)
               {
                  if ((double) n7/2==Math.Round((double) n7/2))
                  {
                     str1=str1.Substring(n6+1);
                     n3=n6+1;
                  }
                  else
                  {
                     str1="-"+str1.Substring(n6+1);
                     n3=n6;
                  }
               }
               n4 = n5+1;
               bln1=true;
               bln2=true;
               while ((n4<str0.Length-1) && (bln2))
               {
                  if (Char.IsDigit(str0,n4))
                  {
                     bln1=false;
                  }
                  if ((!bln1) & ((str0[n4]=='+') || (str0[n4]=='-') || (str0[n4]=='*') || (str0[n4]=='/')))
                  {
                     bln2=false;
                  }
                  if (bln2)
                  {
                     n4=n4+1;
                  }
                  else
                  {
                     n4=n4-1;
                  }
               }
	       if  (!bln2)
               {
                  n4=n4-1;
               }

	       // первое не операторное число после оператора
	       string str2 = str0.Substring(n5+1,n4-n5);
               // Trace for '2+3': str1 is '2', str2 is '3', the sum '5' replaces '2+3', and with
               // no operator left the loop ends with '5'.
               if (str1!="")
               {
	       if (str0[n5]=='+')
	       {
                  str2 = System.Convert.ToString(System.Convert.ToDouble(str1)+System.Convert.ToDouble(str2));
               }
			                     else
               {
                  str2 = System.Convert.ToString(System.Convert.ToDouble(str1)-System.Convert.ToDouble(str2));
	       }
               if (n3==-1)
               {
                  str0 = str0.Replace(str0.Substring(n5,n4-n5+1),str2);
               }
               else
               {

							if (n3>0)
									{
										str0 = str0.Replace(str0.Substring(n3,n4-n3+1),"+" + str2);
									}
							else
                  {
                  str0 = str0.Replace(str0.Substring(n3,n4-n3+1),str2);
                  }
                  }
               }
           // продолжение поиска операторов +,-

	       n1 = str0.LastIndexOf("+");
	       n2 = str0.LastIndexOf("-");
               if (n1>n2)
               {
                  n5=n1;
               }
               else
               {
                  n5=n2;
               }
             }
          }
          // Rejected input comes back as given, spaces included; accepted input as the spaceless
          // computed text.
          return bln ? str0 : data;
       }
    }
}
}
