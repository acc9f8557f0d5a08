/*
 * Turns a result object from the card-terminal library into a flat set of strings and classifies
 * it. FromLibrary reads each public property by name through reflection, so any object with
 * matching property names can be read, and it rewrites short numeric return codes as two digits.
 * IsSuccess, IsExplicitBankDecline and IsDefinitiveLocalFailure then test fixed sets of ReturnCode
 * (and ReasonCode) strings. GetMessage picks a user-facing message, and defers to ReasonMessage
 * when the return code is 109 and a reason is present.
 */
using System;
using System.Reflection;

namespace PosConnector.Providers
{
    public sealed class BehPardakhtResult
    {
        /// <summary>
        /// raw must not be null, since GetType is called on it first. Properties that are absent or
        /// hold null come back as null strings, so any field of the result may be null.
        /// </summary>
        internal static BehPardakhtResult FromLibrary(object raw)
        {
            var type = raw.GetType();
            // A missing or non-numeric ReturnCode is kept as it came, never as a success code.
            var rawCode = Read(type, raw, "ReturnCode");
            var parsed = int.TryParse(rawCode ?? "", out var code);
            // A parsed code below 100 is padded to two digits and any other is printed plainly:
            // raw 0 gives "00", 9 gives "09", and " 0100 " gives "100". This is what lets
            // IsSuccess and GetMessage compare against "00" and "100" as fixed strings.
            return new BehPardakhtResult
            {
                ReqID = Read(type, raw, "ReqID"),
                PAN = Read(type, raw, "PAN"),
                SerialTransaction = Read(type, raw, "SerialTransaction"),
                TraceNumber = Read(type, raw, "TraceNumber"),
                TerminalNo = Read(type, raw, "TerminalNo"),
                TransactionDate = Read(type, raw, "TransactionDate"),
                TransactionTime = Read(type, raw, "TransactionTime"),
                ReasonCode = Read(type, raw, "ReasonCode"),
                ReturnCode = !parsed ? rawCode : code < 100 ? code.ToString("D2") : code.ToString(),
                TotalAmount = Read(type, raw, "TotalAmount")
            };
        }
        /// <summary>
        /// Looks up a public instance property by exact name and returns its value's ToString(). A
        /// missing property or a null value yields null rather than an exception.
        /// </summary>
        private static string Read(Type type, object instance, string name) { var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); var v = p == null ? null : p.GetValue(instance, null); return v == null ? null : v.ToString(); }
        public string ReqID { get; set; } public string PAN { get; set; } public string SerialTransaction { get; set; } public string TraceNumber { get; set; } public string TerminalNo { get; set; } public string TransactionDate { get; set; } public string TransactionTime { get; set; } public string ReasonCode { get; set; } public string ReturnCode { get; set; } public string TotalAmount { get; set; }
        /// <summary>
        /// Only two exact strings count. After FromLibrary, a raw code of 0 or 100 qualifies, but a
        /// ReturnCode assigned directly as "0" does not.
        /// </summary>
        public bool IsSuccess() { return ReturnCode == "100" || ReturnCode == "00"; }
        /// <summary>
        /// True only for return code 109 with a reason of 41, 51 or 55. Leading zeros are stripped
        /// because FromLibrary does not normalize ReasonCode, so "041" matches. A null reason
        /// becomes empty and fails, and "0" trims to empty and fails too.
        /// </summary>
        public bool IsExplicitBankDecline()
        {
            if (ReturnCode != "109")
            {
                return false;
            }

            var reason = (ReasonCode ?? string.Empty).TrimStart('0');
            return reason == "41" || reason == "51" || reason == "55";
        }
        /// <summary>
        /// Trims ReturnCode, then matches a fixed list. Codes outside it return false, such as 106
        /// to 109, 111, 112, 114, 124, 177, 178, 200 and 211, and so do null or blank values, so a
        /// false here does not by itself mean success.
        /// </summary>
        public bool IsDefinitiveLocalFailure()
        {
            var code = (ReturnCode ?? string.Empty).Trim();
            switch (code)
            {
                case "101": case "102": case "103": case "104": case "105":
                case "110": case "113": case "115": case "116": case "117": case "118":
                case "119": case "120": case "121": case "122": case "123": case "125":
                case "126": case "127": case "128": case "129": case "130":
                case "131": case "132": case "133": case "134":
                case "161": case "162": case "163": case "164": case "165": case "166": case "167":
                case "168": case "169": case "170": case "171": case "172": case "173":
                case "175": case "176": case "179":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// For return code 109 with a non-blank reason, the text comes from ReasonMessage using the
        /// reason exactly as stored. So "51" maps to its own text, while "051" falls through to the
        /// generic text with the code appended. With a blank reason, the 109 case below is used.
        /// </summary>
        public string GetMessage()
        {
            if (ReturnCode == "109" && !string.IsNullOrWhiteSpace(ReasonCode))
            {
                return ReasonMessage(ReasonCode);
            }

            // Several codes share one message. Any unlisted non-blank code, e.g. "150", gives the
            // generic error text followed by that code.
            switch (ReturnCode)
            {
                case "100": case "00": return "عملیات پرداخت با کارتخوان با موفقیت انجام شد";
                case "101": return "اندازه پاسخ دریافتی از پوز معتبر نیست";
                case "102": return "داده دریافتی دستگاه نامعتبر است";
                case "103": return "کد پردازش پاسخ پوز نامعتبر است";
                case "104": case "128": return "مبلغ ناصحیح است";
                case "105": case "127": return "شناسه پرداخت کننده نامعتبر است";
                case "106": case "107": case "108": case "167": case "173": return "مهلت پاسخ دستگاه پوز به پایان رسید";
                case "109": return "تراکنش توسط دستگاه پوز ناموفق اعلام شد";
                case "110": return "خطای چاپ در دستگاه پوز رخ داد";
                case "111": case "112": case "168": case "169": case "170": case "200": return "ارتباط با دستگاه به پرداخت برقرار نشد";
                case "113": case "117": case "118": case "119": case "120": case "121": case "122": case "123": case "165": case "166": return "تنظیمات ارتباطی به پرداخت نامعتبر است";
                case "114": return "انصراف کاربر از عملیات";
                case "115": case "130": return "شناسه قبض نامعتبر است";
                case "116": case "131": return "شناسه پرداخت نامعتبر است";
                case "124": return "کارت در دستگاه به درستی خوانده نشد";
                case "125": case "126": return "شناسه حساب نامعتبر است";
                case "129": case "163": return "شماره مرجع تراکنش نامعتبر است";
                case "132": case "176": return "اطلاعات اضافی ارسالی به پوز نامعتبر است";
                case "133": case "161": case "162": return "اطلاعات پرداخت چندگانه نامعتبر است";
                case "134": case "164": return "پاسخ دریافتی از پوز قابل تایید نیست";
                case "171": return "متن پیام ارسالی به پوز نامعتبر است";
                case "172": case "175": return "آماده سازی پیام ارسالی به پوز با خطا مواجه شد";
                case "177": return "شماره درخواست با موفقیت دریافت شد";
                case "178": return "دستگاه کارت خوان مشغول است";
                case "179": return "رشته ارسالی به کتابخانه به پرداخت نامعتبر است";
                case "211": return "تراکنش مورد نظر در دستگاه به پرداخت پیدا نشد";
                // A missing or blank ReturnCode from the library gives the first message.
                default:
                    return string.IsNullOrWhiteSpace(ReturnCode)
                        ? "پاسخ معتبر از دستگاه کارتخوان دریافت نشد"
                        : "در عملیات پرداخت با کارتخوان خطایی رخ داد. کد خطا: " + ReturnCode;
            }
        }

        /// <summary>
        /// Matches the reason code as an exact string, with both "09" and "9" listed because
        /// ReasonCode keeps whatever form the library supplied. Any other value returns the generic
        /// error text with the reason appended.
        /// </summary>
        private static string ReasonMessage(string reasonCode)
        {
            switch (reasonCode)
            {
                case "00": case "100": return "عملیات پرداخت با کارتخوان با موفقیت انجام شد";
                case "09": case "9": return "درخواست قبلی در حال انجام است";
                case "41": return "کارت نا معتبر است";
                case "51": return "موجودی حساب کافی نیست";
                case "55": return "رمز وارد شده نا صحیح است";
                case "102": return "داده دریافتی دستگاه نامعتبر است";
                case "104": case "128": return "مبلغ ناصحیح است";
                case "106": return "زمان مجاز به عملیات پرداخت گذشت";
                case "110": return "خطای چاپ در دستگاه پوز رخ داد";
                case "114": return "انصراف کاربر از عملیات";
                case "178": case "200": return "دستگاه کارت خوان مشغول است";
                default: return "در عملیات پرداخت با کارتخوان خطایی رخ داد. کد خطا: " + reasonCode;
            }
        }
    }
}
