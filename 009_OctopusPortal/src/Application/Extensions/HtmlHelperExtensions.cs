/*
 * Adds HtmlHelper extension methods that build view markup as strings: avatar URLs,
 * password-change widgets, favorite stars, grouped select lists, pagination, qualified URLs,
 * variable-reference buttons, Markdown and an auto-refresh wrapper. Most build HTML by
 * concatenation or TagBuilder and return it as an MvcHtmlString, so Razor emits it without further
 * encoding. The SelectListItem helpers at the end chain together, for example WithEmptyItem then
 * WithSelection. WithSelection and WithSelections set Selected on each item lazily, as the
 * sequence is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using Newtonsoft.Json;
using Octopus.Portal.Controllers;
using Octopus.Shared.Variables;
using Octopus.Portal.Application.Http;
using Octopus.Portal.ViewModels.Shared;
using Octopus.Shared.Extensions;
using MarkdownSharp;

namespace Octopus.Portal.Application.Extensions
{
    public static class HtmlHelperExtensions
    {
        /// <summary>
        /// Generates a Gravatar image URL based on the email address
        /// </summary>
        public static IHtmlString Gravatar(this HtmlHelper html, string emailAddress, int size)
        {
            // A null address becomes empty, and the address is lowercased so that different
            // casings hash the same.
            emailAddress = (emailAddress ?? string.Empty).ToLowerInvariant();

            var md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(emailAddress.ToLower()));
            var sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                // The "x2" format gives two lowercase hex digits per byte, so the 16-byte MD5 hash
                // becomes a 32-character id.
                sb.Append(hash[i].ToString("x2"));
            }

            string id = sb.ToString();
            // The ampersands are already written as &amp;, because the string is returned as
            // ready-made HTML for use inside an attribute.
            return
                MvcHtmlString.Create(String.Format("https://secure.gravatar.com/avatar.php?gravatar_id={0}&amp;rating=PG&amp;size={1}&amp;default=mm", id, size));
        }

        public static MvcHtmlString Repassword<T>(this HtmlHelper<T> html, Expression<Func<T, string>> passwordProperty, Expression<Func<T, bool>> isPasswordChangedProperty, bool isNew)
        {
            // GetExpressionText turns a lambda such as m => m.Password into the field name
            // "Password", so the names match model binding.
            string passwordPropertyName = ExpressionHelper.GetExpressionText(passwordProperty);
            string isPasswordChangedPropertyName = ExpressionHelper.GetExpressionText(isPasswordChangedProperty);

            return Repassword(html, passwordPropertyName, isPasswordChangedPropertyName, isNew);
        }

        public static MvcHtmlString Repassword<T>(this HtmlHelper<T> html, string passwordProperty, string isPasswordChangedProperty, bool isNew)
        {

            var builder = new StringBuilder();
            // isNew.ToString() gives "True" or "False", which is lowercased for the data
            // attribute. The hidden field starts as "false", and client script is expected to find
            // these parts by their class names.
            builder.AppendLine("<div class='repassword' data-isnew='" + isNew.ToString().ToLowerInvariant() + "'>");
            builder.AppendLine("  <input type='password' name='" + passwordProperty + "' class='repassword-password-box' />");
            builder.AppendLine("<span class='current uneditable-input'>●●●●●●●●●●●●</span> <a href='#' class='change'>Change</a> <a href='#' class='cancel'>Cancel</a>");
            builder.AppendLine("<input type='hidden' class='repassword-is-changed' name='" + isPasswordChangedProperty + "' value='false' />");
            builder.AppendLine("</div>");

            return MvcHtmlString.Create(builder.ToString());
        }

        public static MvcHtmlString Star(this HtmlHelper helper, string id, bool selected, string description)
        {
            string starOn = selected ? "star-on" : "star-off";

            // Both toggle URLs are rendered into data attributes so the client can switch either
            // way without another round trip. The item type is always Api.
            string urlOn = new UrlHelper(helper.ViewContext.RequestContext).Action(MVC.Preferences.ToggleFavorite(Octopus.Shared.Model.FavoriteItemType.Api, id, true));
            string urlOff = new UrlHelper(helper.ViewContext.RequestContext).Action(MVC.Preferences.ToggleFavorite(Octopus.Shared.Model.FavoriteItemType.Api, id, false));

            string result = string.Format("<a href='#' class='star {0}' data-toggleon='{1}' data-toggleoff='{2}' title='{3}'>&nbsp;</a>", starOn ,urlOn, urlOff, description);

            return MvcHtmlString.Create(result);
        }

        /// <summary>
        /// Generates an HTML select list with optgroups.
        /// </summary>
        /// <param name="helper">HtmlHelper.</param>
        /// <param name="name">Name of the select.</param>
        /// <param name="data">source data for the select list.</param>
        /// <returns>HTML for the select list</returns>
        public static MvcHtmlString DropDownListGrouped(this HtmlHelper helper, string name, IEnumerable<SelectListItemGroup> data)
        {
            return DropDownListGrouped(helper, name, data, null);
        }

        /// <summary>
        /// Generates an HTML select list with optgroups.
        /// </summary>
        /// <param name="helper">HtmlHelper.</param>
        /// <param name="name">Name of the select.</param>
        /// <param name="data">source data for the select list.</param>
        /// <param name="htmlAttributes">HTML attributes that will be rendered on the select element.</param>
        /// <returns>HTML for the select list</returns>
        public static MvcHtmlString DropDownListGrouped(this HtmlHelper helper, string name, IEnumerable<SelectListItemGroup> data, object htmlAttributes)
        {
            // When no data is passed, it falls back to the ViewData entry under the same name. If
            // neither exists, it renders nothing.
            if(data == null && helper.ViewData != null)
            {
                data = helper.ViewData.Eval(name) as IEnumerable<SelectListItemGroup>;
            }

            if (data == null)
                return MvcHtmlString.Empty;

            // Create the outer dropdown   
            TagBuilder selectTag = new TagBuilder("select");
            selectTag.MergeAttribute("name", name);

            if (htmlAttributes != null)
            {
                // The anonymous object becomes a dictionary. MergeAttributes does not replace
                // attributes that already exist, so a "name" given here does not override the name
                // set above.
                selectTag.MergeAttributes<string, object>(new System.Web.Routing.RouteValueDictionary(htmlAttributes));
            }

            // GenerateId makes a valid id from the name, and only when htmlAttributes did not
            // already supply one.
            selectTag.GenerateId(name);

            // Group by the group
            var groups = data.GroupBy(d => d.Group);

            // Create the option groups
            var sb = new StringBuilder();
            foreach (var optionGroup in groups)
            {
                var sbInner = new StringBuilder();
                foreach (var option in optionGroup)
                {
                    // Generate options
                    var optionTag = new TagBuilder("option");
                    optionTag.Attributes.Add("value", helper.Encode(option.Value));

                    if (option.Selected) optionTag.Attributes.Add("selected", "selected");

                    optionTag.InnerHtml = helper.Encode(option.Text);
                    sbInner.AppendLine(optionTag.ToString(renderMode: TagRenderMode.Normal));
                }

                // A null or blank group key emits its options directly inside the select, with no
                // optgroup around them.
                if (String.IsNullOrWhiteSpace(optionGroup.Key))
                {
                    sb.AppendLine(sbInner.ToString());
                }
                else
                {
                    var optionGroupTag = new TagBuilder("optgroup");
                    optionGroupTag.Attributes.Add("label", helper.Encode(optionGroup.Key));
                    optionGroupTag.InnerHtml = sbInner.ToString();

                    sb.AppendLine(optionGroupTag.ToString(renderMode: TagRenderMode.Normal));
                }
            }

            selectTag.InnerHtml = sb.ToString();
            return MvcHtmlString.Create(selectTag.ToString(renderMode: TagRenderMode.Normal));
        }

        /// <summary>
        /// Simple pagination
        /// </summary>
        public static IHtmlString Paginate<T>(this HtmlHelper html, PagedResult<T> results, Func<int, string> urlRender)
        {
            // Worked example: Skipped 40, PageSize 20, Total 95 gives currentPage 2, numberOfPages
            // ceil(4.75) = 5 and lastPageStart 80. PageSize must be nonzero.
            int currentPage = results.Skipped / results.PageSize;
            int numberOfPages = (int)Math.Ceiling((double)results.Total / results.PageSize);

            bool currentIsFirst = results.Skipped == 0;
            bool currentIsLast = (results.Skipped + results.PageSize) >= results.Total;

            int lastPageStart = results.PageSize * (numberOfPages - 1);

            // When all results fit on one page, no pagination markup is rendered.
            if(currentIsFirst && currentIsLast)
            {
                return new MvcHtmlString("");
            }

            var sb = new StringBuilder();

            sb.AppendLine("<div class='pagination pagination-centered'>");
            sb.AppendLine(" <ul>");

            // The back arrow always links to offset 0. On the first page it is only marked
            // disabled and keeps its href.
            sb.AppendFormat("  <li class='{0}'><a href='{1}'>←</a></li>", currentIsFirst ? "disabled" : "", urlRender(0)).AppendLine();

            for (int i = 0; i < numberOfPages; i++)
            {                
                // urlRender is given the number of items to skip, not the page index. Page i
                // (zero-based) maps to i * PageSize.
                string url = urlRender(i * results.PageSize);

                // The current page is marked disabled, and labels are 1-based.
                sb.AppendFormat("<li class='{0}'><a href='{1}'>{2}</a></li>", i == currentPage ? "disabled" : "", url, (i + 1).ToString());
            }

            // The forward arrow jumps to the start of the last page, not to the next page.
            sb.AppendFormat("  <li class='{0}'><a href='{1}'>→</a></li>", currentIsLast ? "disabled" : "", urlRender(lastPageStart)).AppendLine();

            sb.AppendLine(" </ul>");
            sb.AppendLine("</div>");

            return new MvcHtmlString(sb.ToString());
        }

        /// <summary>
        /// Qualifies a url (adds the protocol and domain). Useful for emails and relative links
        /// </summary>
        public static MvcHtmlString Qualify(this HtmlHelper html, string url)
        {
            // Get Url part of site
            var uri = html.ViewContext.HttpContext.Request.Url;
            var location = uri.GetLeftPart(UriPartial.Authority);

            if (url.StartsWith("<a"))
            {
                url = url.Replace("href=\"/", "href=\"" + location + "/").Replace("href='/", "href='" + location + "/");   
            } 
            else
            {
                url = url.StartsWith("/") ? location + url : location + "/" + url;
                url = url.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }
            return MvcHtmlString.Create(url);
        }

        public static ExpandoObject ToExpando(this object anonymousObject)
        {
            // AnonymousObjectToHtmlAttributes turns underscores in property names into hyphens, so
            // data_url becomes the key "data-url".
            var dictionary = HtmlHelper.AnonymousObjectToHtmlAttributes(anonymousObject);
            IDictionary<string, object> expando = new ExpandoObject();
            foreach (var item in dictionary)
                expando.Add(item);
            return (ExpandoObject)expando;
        }

        public static MvcHtmlString DisplayFor<TModel, T>(this HtmlHelper<TModel> helper, T model)
        {
            // The lambda ignores the page model and returns the captured value, so the display
            // template is chosen from T and the value itself.
            return helper.DisplayFor(m => model);
        }

        public static string Ellipsis<TModel>(this HtmlHelper<TModel> helper, string text, int length = 50)
        {
            text = text ?? string.Empty;
            // With the default length of 50, a 60-character text becomes its first 50 characters
            // plus "...", 53 in all. Text of 50 characters or fewer is returned unchanged.
            if(text.Length > length)
            {
                text = text.Substring(0, length) + "...";
            }

            return text;
        }

        public static MvcHtmlString VariableReferences<TModel>(this HtmlHelper<TModel> html, string targetId, string projectId)
        {
            return html.VariableReferences(targetId, projectId, VariableReferencesFormat.Default);
        }

        public static MvcHtmlString VariableReferences<TModel>(this HtmlHelper<TModel> html, string targetId, string projectId, VariableReferencesFormat format)
        {
            string baseHtml = "<a class='variable-reference-btn btn' href='#' data-target='{0}' data-url='{1}' data-format='{2}' title='This field supports variable references'>#</a>";
            // The data-url points at the project's variable-names API route. The format enum is
            // written by its name.
            return MvcHtmlString.Create(string.Format(baseHtml, targetId, Routes.Api.Variables.Names(projectId), format));
        }

        public static MvcHtmlString Markdown<TModel>(this HtmlHelper<TModel> helper, string text)
        {
            // A new converter is created on each call, with URLs and email addresses turned into
            // links. Its output is returned as raw HTML.
            Markdown markdown = new Markdown(new MarkdownOptions()
                {
                    AutoHyperlink = true,
                    LinkEmails = true
                });

            return MvcHtmlString.Create(markdown.Transform(text));
        }

        /// <summary>
        /// The start tag is written to the view's writer at once. Callers must dispose the returned
        /// block, usually in a using statement, to write the matching end tag.
        /// </summary>
        public static TagBlock BeginAutoRefresh<TModel>(this HtmlHelper<TModel> helper, string url, bool enabled = true)
        {
            TagBuilder tag = new TagBuilder("div");
            tag.AddCssClass("auto-refresh");
            tag.MergeAttribute("data-uri", url);
            tag.MergeAttribute("data-refreshenabled", enabled ? "true" : "false");
            TagBlock tagBlock = new TagBlock(helper.ViewContext.Writer, tag);
            tagBlock.Open();
            return tagBlock;
        }

        /// <summary>
        /// Writes a tag's start on Open and its end on Dispose, so content written between them
        /// lands inside the element.
        /// </summary>
        public class TagBlock : IDisposable
        {
            private readonly TextWriter writer;
            private readonly TagBuilder tag;
            private bool opened;

            public TagBlock(TextWriter writer, TagBuilder tag)
            {
                this.writer = writer;
                this.tag = tag;
            }

            public void Open()
            {
                // Open may be called only once. A second call throws rather than writing another
                // start tag.
                if (opened)
                    throw new InvalidOperationException("Open was already called");
                opened = true;
                writer.Write(tag.ToString(TagRenderMode.StartTag));
            }

            public void Dispose()
            {
                // Dispose throws if Open never ran, so an end tag is never written without its
                // start.
                if (!opened)
                    throw new InvalidOperationException("Forgot to call Open");
                GC.SuppressFinalize(this);
                writer.Write(tag.ToString(TagRenderMode.EndTag));
            }
        }

        public static IEnumerable<T> WithEmptyItem<T>(this IEnumerable<T> items, string text)
            where T : SelectListItem, new()
        {
            // Puts an item with an empty Value and the given text before all others, and
            // materializes the result into a list.
            return new T[]
            {
                new T
                {
                    Value = string.Empty,
                    Text = text
                }
            }.Concat(items).ToList();

        }

        public static IEnumerable<T> WithSelection<T>(this IEnumerable<T> items, string id)
            where T : SelectListItem
        {
            bool hasSelection = false;

            foreach (var item in items)
            {
                // With a non-blank id, every item whose Value equals id is selected. With a blank
                // id, the first item whose Value is blank is selected; after that, only items
                // whose Value equals id exactly. For example, id null with values "", "a", ""
                // selects only the first item.
                if((hasSelection || !string.IsNullOrWhiteSpace(id)) ? item.Value == id : string.IsNullOrWhiteSpace(item.Value))
                {
                    item.Selected = true;
                    hasSelection = true;
                }
                else
                {
                    item.Selected = false;
                }

                yield return item;
            }
        }

        public static IEnumerable<T> WithSelections<T>(this IEnumerable<T> items, HashSet<string> selectedItems)
            where T : SelectListItem
        {
            foreach (var item in items)
            {
                // A null set clears every selection. Items are changed in place each time the
                // sequence is enumerated.
                item.Selected = selectedItems == null ? false : selectedItems.Contains(item.Value);
                yield return item;
            }
        }
    }
}
