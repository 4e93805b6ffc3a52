/*
 * A Blazor component that shows the certificates of the installation and lets the operator
 * request, upload, renew, activate, download and delete them through IIxvotixClient. On init,
 * LoadAsync fills page, and every action reloads it afterwards. While any certificate is running
 * or still waiting for its first attempt, a three-second timer keeps reloading until none is left
 * waiting. Each dialog is open while its own field is non-null, and closing it sets that field
 * back to null. Server calls set busy, which disables the buttons and makes a second click return
 * early. Results come back as text keys, which Look turns into text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Services;
using System.Text;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// The component implements IDisposable only so that Dispose can stop the polling timer when the
/// component goes away.
/// </summary>
public class CertificatesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until the first load returns, and also whenever LoadCertificatesAsync yields null.
    /// While it is null, the whole section is skipped and only the dialogs can render.
    /// </summary>
    private CertificatesPage? page;
    /// <summary>
    /// The draft bound to the request dialog; the dialog is open exactly while this is non-null.
    /// </summary>
    private RequestDraft? requesting;
    private UploadDraft? uploading;
    /// <summary>
    /// The result of the last domain check. It is rendered inside the request dialog and reset each
    /// time that dialog is opened.
    /// </summary>
    private CertificateCheck? check;
    /// <summary>
    /// The item whose log is shown in the log dialog.
    /// </summary>
    private CertificateItem? logShown;
    /// <summary>
    /// The item waiting for delete confirmation.
    /// </summary>
    private CertificateItem? deleting;
    /// <summary>
    /// The PEM fetched for the download dialog.
    /// </summary>
    private CertificateDownload? download;
    /// <summary>
    /// Both fields hold text keys, not text, and are rendered through Look. notice appears under
    /// the panel. dialogNotice appears in whichever of the request and upload dialogs is open, so
    /// both dialogs share it and each open method clears it.
    /// </summary>
    private string? notice, dialogNotice;
    /// <summary>
    /// True while a server call is in flight. Buttons and fieldsets render it as disabled. The
    /// guarded methods (CheckAsync, RequestAsync, UploadAsync, RunAsync) return at once while it is
    /// set, so a double click starts only one call.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Exists only while LoadAsync last saw a waiting item; it is created once and disposed when
    /// nothing waits.
    /// </summary>
    private System.Threading.Timer? timer;

    /// <summary>
    /// Supplies the text for every key and the clock and culture used to format dates.
    /// </summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    /// <summary>
    /// The tree is built by hand. Each frame gets a fixed literal sequence number, unique across
    /// all the build methods in this class, so the diff can match frames between renders. Changing
    /// or reusing a number inside one render path breaks that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (page is not null)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "panel workspace-panel");
            builder.AddAttribute(2, "aria-labelledby", "certificates-heading");
            builder.AddAttribute(3, "id", "certificates");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "results-heading");
            builder.OpenElement(6, "h2");
            builder.AddAttribute(7, "id", "certificates-heading");
            // Icon uses two sequence numbers (8 and 9 here), which is why the next content starts
            // at 10.
            Icon(builder, 8, "lock");
            builder.AddContent(10, " ");
            builder.AddContent(11, Look["CertificatesHeading"]);
            builder.CloseElement();
            // When a proxy manages the certificates, the request and upload buttons are not
            // offered; a notice takes their place below.
            if (!page.ManagedByProxy)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "dashboard-actions");
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "type", "button");
                builder.AddAttribute(16, "class", "primary-button");
                builder.AddAttribute(17, "disabled", busy);
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRequest));
                Icon(builder, 19, "plus");
                builder.AddContent(21, " ");
                builder.AddContent(22, Look["CertificateRequest"]);
                builder.CloseElement();
                builder.AddMarkupContent(23, "\n");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "secondary-button");
                builder.AddAttribute(27, "disabled", busy);
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUpload));
                Icon(builder, 29, "up");
                builder.AddContent(31, " ");
                builder.AddContent(32, Look["CertificateUpload"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (page.ManagedByProxy)
            {
                builder.OpenElement(33, "p");
                builder.AddAttribute(34, "class", "notice");
                builder.AddAttribute(35, "role", "status");
                builder.AddContent(36, Look["CertificatesProxy"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "p");
                builder.AddAttribute(38, "class", "muted");
                builder.AddContent(39, Look["CertificatesIntro"]);
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n");
                builder.OpenElement(41, "p");
                // A missing expiry date shows as a dash rather than a formatted date.
                var servedUntil = page.ServedNotAfter is { } served ? Look.Clock.Format(served, Look.Culture) : "–";
                builder.AddContent(42, Look.Format("CertificateServed", new object[] { page.ServedSubject ?? "–", servedUntil }));
                // The link back to the installation's own certificate appears only when some
                // listed item is active. It calls ActivateAsync with a null id.
                if (page.Items.Any(x => x.IsActive))
                {
                    builder.OpenElement(43, "button");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "class", "link-button");
                    builder.AddAttribute(46, "disabled", busy);
                    builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(null)));
                    builder.AddContent(48, Look["CertificateUseInstallation"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // A missing HTTP port gets a warning. It sits only in the non-proxy branch, so a
                // proxy-managed page never shows it.
                if (page.HttpPort is null)
                {
                    builder.OpenElement(49, "p");
                    builder.AddAttribute(50, "class", "notice");
                    builder.AddAttribute(51, "role", "status");
                    builder.AddContent(52, Look["CertificateNoHttpPort"]);
                    builder.CloseElement();
                }
            }

            if (page.Items.Count == 0)
            {
                builder.OpenElement(53, "p");
                builder.AddAttribute(54, "class", "section-empty");
                builder.AddContent(55, Look["CertificatesEmpty"]);
                builder.CloseElement();
            }
            else
            {
                // The table is built only when there is at least one item; an empty list gets the
                // empty text instead.
                BuildTable(builder, page);
            }

            if (notice is not null)
            {
                // Sequence numbers resume at 167 because BuildTable uses 56 to 166.
                builder.OpenElement(167, "p");
                builder.AddAttribute(168, "class", "notice");
                builder.AddAttribute(169, "role", "status");
                builder.AddContent(170, Look[notice]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The dialogs are rendered outside the section, each only while its field is set, so
        // several could in principle render in one pass.
        if (requesting is { } draft) BuildRequestDialog(builder, draft);
        if (uploading is { } file) BuildUploadDialog(builder, file);

        if (logShown is { } shown)
        {
            builder.OpenComponent<ModalDialog>(324);
            builder.AddComponentParameter(325, "Title", Look["CertificateLog"]);
            // ModalDialog raises Closed; clearing the field removes the dialog on the next render.
            builder.AddComponentParameter(326, "Closed", EventCallback.Factory.Create(this, () => { logShown = null; }));
            builder.AddAttribute(327, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(328, "pre");
                inner.AddAttribute(329, "class", "certificate-log");
                // The log goes into a pre element as plain content, so the renderer escapes it and
                // keeps its line breaks.
                inner.AddContent(330, shown.Log);
                inner.CloseElement();
            }));
            builder.CloseComponent();
        }

        if (download is { } pem)
        {
            builder.OpenComponent<ModalDialog>(331);
            builder.AddComponentParameter(332, "Title", Look["CertificateDownload"]);
            builder.AddComponentParameter(333, "Closed", EventCallback.Factory.Create(this, () => { download = null; }));
            builder.AddAttribute(334, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(335, "p");
                inner.AddAttribute(336, "class", "field-hint");
                inner.AddContent(337, Look["CertificateDownloadHint"]);
                inner.CloseElement();
                inner.AddMarkupContent(338, "\n");
                inner.OpenElement(339, "textarea");
                inner.AddAttribute(340, "class", "certificate-log");
                inner.AddAttribute(341, "rows", "10");
                inner.AddAttribute(342, "readonly");
                inner.AddContent(343, pem.Pem);
                inner.CloseElement();
                inner.AddMarkupContent(344, "\n");
                inner.OpenElement(345, "p");
                inner.OpenElement(346, "a");
                inner.AddAttribute(347, "class", "secondary-button");
                inner.AddAttribute(348, "download", pem.FileName);
                // The PEM text is turned into ASCII bytes and then into base64 for a data URL. The
                // link therefore saves the file under FileName without another server request.
                inner.AddAttribute(349, "href", "data:application/x-pem-file;base64," + Convert.ToBase64String(Encoding.ASCII.GetBytes(pem.Pem)));
                Icon(inner, 350, "down");
                inner.AddContent(352, " ");
                inner.AddContent(353, pem.FileName);
                inner.CloseElement();
                inner.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The question text key depends on whether the item is active. The domains are joined with
        // ", " into the sentence, for example "a.example, b.example".
        if (deleting is { } doomed)
        {
            builder.OpenComponent<ModalDialog>(354);
            builder.AddComponentParameter(355, "Title", Look["CertificateDelete"]);
            builder.AddComponentParameter(356, "Closed", EventCallback.Factory.Create(this, () => { deleting = null; }));
            // Passing busy lets the dialog reflect that the delete is still running.
            builder.AddComponentParameter(357, "Busy", busy);
            builder.AddAttribute(358, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(359, "p");
                inner.AddContent(360, Look.Format(doomed.IsActive ? "CertificateDeleteActive" : "CertificateDeleteQuestion", new object[] { string.Join(", ", doomed.Domains) }));
                inner.CloseElement();
                inner.AddMarkupContent(361, "\n");
                inner.OpenElement(362, "div");
                inner.AddAttribute(363, "class", "dashboard-actions");
                inner.OpenElement(364, "button");
                inner.AddAttribute(365, "type", "button");
                inner.AddAttribute(366, "class", "primary-button danger-button");
                inner.AddAttribute(367, "disabled", busy);
                // DeleteAsync closes this dialog once its call returns, whatever the result code.
                inner.AddAttribute(368, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(doomed)));
                Icon(inner, 369, "trash");
                inner.AddContent(371, " ");
                inner.AddContent(372, Look["Delete"]);
                inner.CloseElement();
                inner.AddMarkupContent(373, "\n");
                inner.OpenElement(374, "button");
                inner.AddAttribute(375, "type", "button");
                inner.AddAttribute(376, "class", "secondary-button");
                inner.AddAttribute(377, "disabled", busy);
                // Cancel only clears the field; nothing is sent to the server.
                inner.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deleting = null; }));
                inner.AddContent(379, Look["Cancel"]);
                inner.CloseElement();
                inner.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one row per item. Every row reuses sequences 83 to 166, and SetKey on the item id
    /// lets the diff tell rows apart when items are added, removed or reordered.
    /// </summary>
    private void BuildTable(RenderTreeBuilder builder, CertificatesPage current)
    {
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "workspace-table-scroll");
        builder.OpenElement(58, "table");
        builder.AddAttribute(59, "class", "workspace-table certificate-table");
        builder.OpenElement(60, "thead");
        builder.OpenElement(61, "tr");
        builder.OpenElement(62, "th");
        builder.AddAttribute(63, "scope", "col");
        builder.AddContent(64, Look["CertificateDomains"]);
        builder.CloseElement();
        builder.OpenElement(65, "th");
        builder.AddAttribute(66, "scope", "col");
        builder.AddContent(67, Look["CertificateProvider"]);
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n");
        builder.OpenElement(69, "th");
        builder.AddAttribute(70, "scope", "col");
        builder.AddContent(71, Look["CertificateExpires"]);
        builder.CloseElement();
        builder.OpenElement(72, "th");
        builder.AddAttribute(73, "scope", "col");
        builder.AddContent(74, Look["CertificateState"]);
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n");
        builder.OpenElement(76, "th");
        builder.AddAttribute(77, "scope", "col");
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, "class", "sr-only");
        builder.AddContent(80, Look["Actions"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");
        builder.OpenElement(82, "tbody");
        foreach (var item in current.Items)
        {
            builder.OpenElement(83, "tr");
            builder.SetKey(item.Id);

            builder.OpenElement(84, "td");
            // Each domain becomes its own chip, and an extra accent chip marks the active item.
            foreach (var domain in item.Domains)
            {
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "chip");
                builder.AddContent(87, domain);
                builder.CloseElement();
            }
            if (item.IsActive)
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "chip chip-accent");
                builder.AddContent(90, Look["CertificateActive"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n");

            builder.OpenElement(92, "td");
            // The provider name is appended to a key prefix, so every provider value needs a
            // matching text key in Look.
            builder.AddContent(93, Look["CertificateProvider_" + item.Provider]);
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n");

            builder.OpenElement(95, "td");
            if (item.NotAfter is { } expires)
            {
                builder.OpenElement(96, "span");
                // The colour light is picked by Light from the days left; the full date goes in
                // its tooltip and beside it.
                builder.AddAttribute(97, "class", Light(expires));
                builder.AddAttribute(98, "title", Look.Clock.Format(expires, Look.Culture));
                builder.AddMarkupContent(99, "●");
                builder.CloseElement();
                builder.AddContent(100, Look.Clock.Format(expires, Look.Culture));
            }
            else
            {
                builder.AddMarkupContent(101, "<span>–</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n");

            builder.OpenElement(103, "td");
            // A running item shows the running text instead of its stored status. Otherwise the
            // status value is appended to a key prefix.
            builder.AddContent(104, Look[item.Running ? "CertificateRunning" : "CertificateStatus_" + item.Status]);
            // The renewal hint applies only to valid items not of provider Custom. It shows the
            // renew-from date only when auto-renew is on and RenewAfter is set; in every other
            // case it says there is no automatic renewal.
            if (item.Provider != "Custom" && item.Status == "Valid")
            {
                builder.AddMarkupContent(105, "<br>");
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "field-hint");
                builder.AddContent(108, item.AutoRenew && item.RenewAfter is { } renews
                    ? Look.Format("CertificateRenewsFrom", new object[] { Look.Clock.Format(renews, Look.Culture) })
                    : Look["CertificateNoAutoRenew"]);
                builder.CloseElement();
            }
            // The status message is server text shown as is, not a key.
            if (item.StatusMessage is { } problem)
            {
                builder.AddMarkupContent(109, "<br>");
                builder.OpenElement(110, "span");
                builder.AddAttribute(111, "class", "field-hint certificate-problem");
                builder.AddContent(112, problem);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n");

            builder.OpenElement(114, "td");
            builder.AddAttribute(115, "class", "row-actions");
            // Renew and the auto-renew toggle are offered only for fetched certificates (any
            // provider but Custom) that are not running. The label reads retry while NotAfter is
            // null, meaning no certificate was ever issued, and renew once one exists.
            if (item.Provider != "Custom" && !item.Running)
            {
                builder.OpenElement(116, "button");
                builder.AddAttribute(117, "type", "button");
                builder.AddAttribute(118, "class", "secondary-button");
                builder.AddAttribute(119, "disabled", busy);
                builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RenewAsync(item)));
                Icon(builder, 121, "refresh");
                builder.AddContent(123, " ");
                builder.AddContent(124, Look[item.NotAfter is null ? "CertificateRetry" : "CertificateRenew"]);
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n");
                builder.OpenElement(126, "label");
                builder.AddAttribute(127, "class", "storage-toggle");
                builder.OpenElement(128, "input");
                builder.AddAttribute(129, "type", "checkbox");
                builder.AddAttribute(130, "checked", item.AutoRenew);
                builder.AddAttribute(131, "disabled", busy);
                // The checkbox change goes straight to the server through AutoRenewAsync; the
                // checked state shown comes from the item after the reload.
                builder.AddAttribute(132, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => AutoRenewAsync(item, args)));
                builder.CloseElement();
                builder.AddContent(133, " ");
                builder.AddContent(134, Look["CertificateAutoRenew"]);
                builder.CloseElement();
            }
            // Activation needs an inactive, valid item that has not expired and a page not managed
            // by a proxy. A null NotAfter makes the lifted comparison false, so such items never
            // offer it.
            if (!item.IsActive && item.Status == "Valid" && item.NotAfter > DateTime.UtcNow && !current.ManagedByProxy)
            {
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "type", "button");
                builder.AddAttribute(137, "class", "secondary-button");
                builder.AddAttribute(138, "disabled", busy);
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(item.Id)));
                Icon(builder, 140, "check");
                builder.AddContent(142, " ");
                builder.AddContent(143, Look["CertificateActivate"]);
                builder.CloseElement();
            }
            // Download is offered only once NotAfter is set, that is, once a certificate exists.
            if (item.NotAfter is not null)
            {
                builder.OpenElement(144, "button");
                builder.AddAttribute(145, "type", "button");
                builder.AddAttribute(146, "class", "secondary-button");
                builder.AddAttribute(147, "disabled", busy);
                builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(item)));
                Icon(builder, 149, "down");
                builder.AddContent(151, " ");
                builder.AddContent(152, Look["CertificateDownload"]);
                builder.CloseElement();
            }
            if (item.Log is not null)
            {
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "type", "button");
                builder.AddAttribute(155, "class", "secondary-button");
                // The log button is not disabled by busy because it only opens a local dialog.
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { logShown = item; }));
                builder.AddContent(157, Look["CertificateLog"]);
                builder.CloseElement();
            }
            // A running item cannot be deleted. The button only opens the confirmation; the delete
            // itself happens in DeleteAsync.
            if (!item.Running)
            {
                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "type", "button");
                builder.AddAttribute(160, "class", "secondary-button danger-button");
                builder.AddAttribute(161, "disabled", busy);
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deleting = item; }));
                Icon(builder, 163, "trash");
                builder.AddContent(165, " ");
                builder.AddContent(166, Look["Delete"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the request form around draft. Submitting goes to RequestAsync, and the check button
    /// goes to CheckAsync; both read the draft through the requesting field.
    /// </summary>
    private void BuildRequestDialog(RenderTreeBuilder builder, RequestDraft draft)
    {
        builder.OpenComponent<ModalDialog>(171);
        builder.AddComponentParameter(172, "Title", Look["CertificateRequest"]);
        builder.AddComponentParameter(173, "Closed", EventCallback.Factory.Create(this, () => { requesting = null; }));
        builder.AddComponentParameter(174, "Busy", busy);
        builder.AddAttribute(175, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(176, "form");
            inner.AddAttribute(177, "class", "workspace-form");
            inner.AddAttribute(178, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, RequestAsync));
            // Prevent default keeps the browser from doing a real form submit and navigating away.
            inner.AddEventPreventDefaultAttribute(179, "onsubmit", true);
            inner.OpenElement(180, "fieldset");
            // Disabling the fieldset disables every control inside it while a call is in flight.
            inner.AddAttribute(181, "disabled", busy);

            inner.OpenElement(182, "label");
            inner.AddAttribute(183, "class", "field");
            inner.AddContent(184, Look["CertificateDomains"]);
            inner.OpenElement(185, "textarea");
            inner.AddAttribute(186, "rows", "3");
            inner.AddAttribute(187, "required");
            inner.AddAttribute(188, "maxlength", "1000");
            inner.AddAttribute(189, "placeholder", "ixvotix.example.org");
            // Two-way binding written out by hand: value shows the draft, onchange writes the new
            // text back, and SetUpdatesAttributeName names the attribute that the event updates so
            // the renderer keeps them in step.
            inner.AddAttribute(190, "value", BindConverter.FormatValue(draft.Domains));
            inner.AddAttribute(191, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => draft.Domains = value!, draft.Domains));
            inner.SetUpdatesAttributeName("value");
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(192, "\n");
            inner.OpenElement(193, "p");
            inner.AddAttribute(194, "class", "field-hint");
            inner.AddContent(195, Look["CertificateDomainsHint"]);
            inner.CloseElement();
            inner.AddMarkupContent(196, "\n");

            inner.OpenElement(197, "label");
            inner.AddAttribute(198, "class", "field");
            inner.AddContent(199, Look["Email"]);
            inner.OpenElement(200, "input");
            inner.AddAttribute(201, "type", "email");
            inner.AddAttribute(202, "maxlength", "254");
            inner.AddAttribute(203, "autocomplete", "email");
            inner.AddAttribute(204, "value", BindConverter.FormatValue(draft.Email));
            inner.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => draft.Email = value!, draft.Email));
            inner.SetUpdatesAttributeName("value");
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(206, "\n");
            inner.OpenElement(207, "p");
            inner.AddAttribute(208, "class", "field-hint");
            inner.AddContent(209, Look["CertificateEmailHint"]);
            inner.CloseElement();
            inner.AddMarkupContent(210, "\n");

            inner.OpenElement(211, "label");
            inner.AddAttribute(212, "class", "storage-toggle");
            inner.OpenElement(213, "input");
            inner.AddAttribute(214, "type", "checkbox");
            // Checkboxes bind through the checked attribute in the same way.
            inner.AddAttribute(215, "checked", BindConverter.FormatValue(draft.Staging));
            inner.AddAttribute(216, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => draft.Staging = value, draft.Staging));
            inner.SetUpdatesAttributeName("checked");
            inner.CloseElement();
            inner.AddContent(217, " ");
            inner.AddContent(218, Look["CertificateStaging"]);
            inner.CloseElement();
            inner.AddMarkupContent(219, "\n");
            inner.OpenElement(220, "p");
            inner.AddAttribute(221, "class", "field-hint");
            inner.AddContent(222, Look["CertificateStagingHint"]);
            inner.CloseElement();
            inner.AddMarkupContent(223, "\n");

            inner.OpenElement(224, "label");
            inner.AddAttribute(225, "class", "storage-toggle");
            inner.OpenElement(226, "input");
            inner.AddAttribute(227, "type", "checkbox");
            inner.AddAttribute(228, "checked", BindConverter.FormatValue(draft.AcceptTerms));
            inner.AddAttribute(229, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => draft.AcceptTerms = value, draft.AcceptTerms));
            inner.SetUpdatesAttributeName("checked");
            inner.CloseElement();
            inner.AddMarkupContent(230, "\n");
            inner.OpenElement(231, "span");
            inner.AddContent(232, Look["CertificateTerms"]);
            inner.AddContent(233, " ");
            inner.AddMarkupContent(234, "<a href=\"https://letsencrypt.org/repository/\" target=\"_blank\" rel=\"noopener noreferrer\">letsencrypt.org/repository</a>");
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(235, "\n");

            inner.OpenElement(236, "div");
            inner.AddAttribute(237, "class", "dashboard-actions");
            inner.OpenElement(238, "button");
            inner.AddAttribute(239, "type", "button");
            inner.AddAttribute(240, "class", "secondary-button");
            // The check button is of type button so that clicking it does not submit the form.
            inner.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            Icon(inner, 242, "search");
            inner.AddContent(244, " ");
            inner.AddContent(245, Look["CertificateCheck"]);
            inner.CloseElement();
            inner.AddMarkupContent(246, "\n");
            inner.OpenElement(247, "button");
            inner.AddAttribute(248, "type", "submit");
            inner.AddAttribute(249, "class", "primary-button");
            // The submit button stays disabled until the terms box is ticked.
            inner.AddAttribute(250, "disabled", !draft.AcceptTerms);
            Icon(inner, 251, "lock");
            inner.AddContent(253, " ");
            inner.AddContent(254, Look["CertificateRequestNow"]);
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();

            // Each checked domain becomes a list item. Only the result "Ok" gets the ok class; any
            // other result is styled as a problem.
            if (check is { } result)
            {
                inner.OpenElement(255, "ul");
                inner.AddAttribute(256, "class", "certificate-check");
                foreach (var entry in result.Items)
                {
                    inner.OpenElement(257, "li");
                    inner.AddAttribute(258, "class", entry.Result == "Ok" ? "check-ok" : "check-problem");
                    inner.OpenElement(259, "strong");
                    inner.AddContent(260, entry.Domain);
                    inner.CloseElement();
                    // The resolved addresses are appended in parentheses after the domain only
                    // when there is at least one; otherwise nothing is added.
                    inner.AddContent(261, entry.Addresses.Count > 0 ? " (" + string.Join(", ", entry.Addresses) + ")" : "");
                    inner.AddMarkupContent(262, ":\n");
                    // The result value is appended to a key prefix to get its text.
                    inner.AddContent(263, Look["CertificateCheck_" + entry.Result]);
                    inner.CloseElement();
                }
                inner.CloseElement();
                inner.AddMarkupContent(264, "\n");
                inner.OpenElement(265, "p");
                inner.AddAttribute(266, "class", "field-hint");
                inner.AddContent(267, Look["CertificateCheckHint"]);
                inner.CloseElement();
            }
            // Shows the last problem from checking or requesting inside the dialog, while the
            // panel notice stays unchanged.
            if (dialogNotice is not null)
            {
                inner.OpenElement(268, "p");
                inner.AddAttribute(269, "class", "notice");
                inner.AddAttribute(270, "role", "status");
                inner.AddContent(271, Look[dialogNotice]);
                inner.CloseElement();
            }
            inner.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the upload form around file. The certificate file and the optional key file are read
    /// as soon as they are chosen; the submit then sends what was read.
    /// </summary>
    private void BuildUploadDialog(RenderTreeBuilder builder, UploadDraft file)
    {
        builder.OpenComponent<ModalDialog>(272);
        builder.AddComponentParameter(273, "Title", Look["CertificateUpload"]);
        builder.AddComponentParameter(274, "Closed", EventCallback.Factory.Create(this, () => { uploading = null; }));
        builder.AddComponentParameter(275, "Busy", busy);
        builder.AddAttribute(276, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(277, "form");
            inner.AddAttribute(278, "class", "workspace-form");
            inner.AddAttribute(279, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, UploadAsync));
            inner.AddEventPreventDefaultAttribute(280, "onsubmit", true);
            inner.OpenElement(281, "fieldset");
            inner.AddAttribute(282, "disabled", busy);

            inner.OpenElement(283, "label");
            inner.AddAttribute(284, "class", "field");
            inner.AddContent(285, Look["CertificateFile"]);
            inner.OpenComponent<InputFile>(286);
            inner.AddComponentParameter(287, "accept", ".pfx,.p12,.pem,.crt,.cer");
            // Both file inputs share ReadFileAsync; the flag tells it whether the chosen file is
            // the certificate (false) or the key (true).
            inner.AddComponentParameter(288, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, args => ReadFileAsync(args, false)));
            inner.CloseComponent();
            inner.CloseElement();
            inner.AddMarkupContent(289, "\n");
            inner.OpenElement(290, "p");
            inner.AddAttribute(291, "class", "field-hint");
            inner.AddContent(292, Look["CertificateFileHint"]);
            inner.CloseElement();
            inner.AddMarkupContent(293, "\n");

            inner.OpenElement(294, "label");
            inner.AddAttribute(295, "class", "field");
            inner.AddContent(296, Look["CertificatePassword"]);
            inner.OpenElement(297, "input");
            inner.AddAttribute(298, "type", "password");
            inner.AddAttribute(299, "autocomplete", "off");
            inner.AddAttribute(300, "maxlength", "200");
            inner.AddAttribute(301, "value", BindConverter.FormatValue(file.Password));
            // The password may stay null when the file needs none.
            inner.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => file.Password = value, file.Password));
            inner.SetUpdatesAttributeName("value");
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(303, "\n");

            inner.OpenElement(304, "label");
            inner.AddAttribute(305, "class", "field");
            inner.AddContent(306, Look["CertificateKeyFile"]);
            inner.OpenComponent<InputFile>(307);
            inner.AddComponentParameter(308, "accept", ".pem,.key");
            inner.AddComponentParameter(309, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, args => ReadFileAsync(args, true)));
            inner.CloseComponent();
            inner.CloseElement();
            inner.AddMarkupContent(310, "\n");

            inner.OpenElement(311, "div");
            inner.OpenElement(312, "button");
            inner.AddAttribute(313, "type", "submit");
            inner.AddAttribute(314, "class", "primary-button");
            // The submit button is disabled until a certificate file has been read into Data.
            inner.AddAttribute(315, "disabled", file.Data is null);
            Icon(inner, 316, "up");
            inner.AddContent(318, " ");
            inner.AddContent(319, Look["CertificateUploadNow"]);
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();

            if (dialogNotice is not null)
            {
                inner.OpenElement(320, "p");
                inner.AddAttribute(321, "class", "notice");
                inner.AddAttribute(322, "role", "status");
                inner.AddContent(323, Look[dialogNotice]);
                inner.CloseElement();
            }
            inner.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a Glyph component at sequence and its Name parameter at sequence + 1, so every caller
    /// leaves the next number free.
    /// </summary>
    private static void Icon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Glyph>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// The first render happens before this completes, with page still null, so only an empty
    /// component shows until the load returns.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Reloads the page and then starts or stops polling depending on what the new data shows.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        page = await Client.LoadCertificatesAsync();
        // && binds tighter than ||, so an item counts as waiting if it is running, or if it is not
        // of provider Custom and has no LastAttempt yet. The "== true" turns a null page into
        // false.
        var waiting = page?.Items.Any(x => x.Running || x.Provider != "Custom" && x.LastAttempt is null) == true; // queued for the worker too
        // The timer fires every 3000 ms on a thread-pool thread. InvokeAsync moves the reload onto
        // the renderer's context, and StateHasChanged is needed because a timer tick is not a UI
        // event. A later load that finds nothing waiting disposes the timer from inside its own
        // callback.
        if (waiting && timer is null) timer = new System.Threading.Timer(_ => { _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); }); }, null, 3000, 3000);
        else if (!waiting && timer is not null) { timer.Dispose(); timer = null; }
    }

    /// <summary>A light that tells how much time is left before the certificate runs out.</summary>
    private static string Light(DateTime expires)
    {
        // The days left are measured against UtcNow. Fewer than 14 days is red, fewer than 30 is
        // yellow, and anything else is green. For example, 10 days gives red, 20 gives yellow and
        // 45 gives green; an expired certificate has a negative count and is red.
        var left = (expires - DateTime.UtcNow).TotalDays;
        return left < 14 ? "light light-red" : left < 30 ? "light light-yellow" : "light light-green";
    }

    private void OpenRequest()
    {
        // A fresh draft each time means nothing typed in an earlier, closed dialog comes back.
        requesting = new RequestDraft();
        // Clearing check and dialogNotice keeps results and errors from an earlier opening out of
        // the new dialog.
        check = null;
        dialogNotice = null;
    }

    private void OpenUpload()
    {
        // A fresh draft drops any file, key or password read for an earlier upload.
        uploading = new UploadDraft();
        dialogNotice = null;
    }

    /// <summary>
    /// Sends the raw domain text for checking. A null result means the service did not answer, so
    /// the unavailable notice shows; a real result clears any earlier notice.
    /// </summary>
    private async Task CheckAsync()
    {
        if (requesting is null || busy) return;
        busy = true;
        try
        {
            check = await Client.CheckCertificateAsync(requesting.Domains);
            dialogNotice = check is null ? "WorkspaceAction_Unavailable" : null;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Sends the draft and keeps the dialog open on any code other than "Started". Codes that
    /// already start with "CertificateCheck_" are shown as they are; any other code, for example
    /// "Invalid", becomes "WorkspaceAction_Invalid". On success the dialog closes, the panel notice
    /// is set and the page reloads.
    /// </summary>
    private async Task RequestAsync()
    {
        if (requesting is null || busy) return;
        busy = true;
        try
        {
            var result = await Client.RequestCertificateAsync(new(requesting.Domains, requesting.Email, requesting.AcceptTerms, requesting.Staging));
            if (result.Code != "Started")
            {
                dialogNotice = result.Code.StartsWith("CertificateCheck_", StringComparison.Ordinal) ? result.Code : "WorkspaceAction_" + result.Code;
                return;
            }
            requesting = null;
            notice = "CertificateStarted";
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Has no busy guard and makes no server call. The stream allows at most 1,000,000 bytes; read
    /// failures surfacing as IOException, such as an oversized file, leave the draft unchanged and
    /// show the invalid-certificate notice.
    /// </summary>
    private async Task ReadFileAsync(InputFileChangeEventArgs args, bool key)
    {
        if (uploading is null) return;
        try
        {
            await using var stream = args.File.OpenReadStream(1_000_000);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // The key file is kept as ASCII text. The certificate is kept as base64 together with
            // its file name. Picking a file again overwrites what was read before.
            if (key) uploading.KeyPem = Encoding.ASCII.GetString(memory.ToArray());
            else (uploading.Data, uploading.FileName) = (Convert.ToBase64String(memory.ToArray()), args.File.Name);
            dialogNotice = null;
        }
        catch (IOException) { dialogNotice = "WorkspaceAction_InvalidCertificate"; }
    }

    /// <summary>
    /// Returns early unless a draft with Data exists. Only "Saved" counts as success; any other
    /// code is shown in the dialog with the "WorkspaceAction_" prefix and leaves the dialog open.
    /// </summary>
    private async Task UploadAsync()
    {
        if (uploading is not { Data: { } data } || busy) return;
        busy = true;
        try
        {
            var result = await Client.UploadCertificateAsync(new(uploading.FileName, data, uploading.Password, uploading.KeyPem));
            if (result.Code != "Saved") { dialogNotice = "WorkspaceAction_" + result.Code; return; }
            uploading = null;
            notice = "CertificateUploaded";
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Renew, auto-renew and activate all go through RunAsync and differ only in the call and the
    /// success key.
    /// </summary>
    private Task RenewAsync(CertificateItem item) => RunAsync(() => Client.RenewCertificateAsync(item.Id), "CertificateStarted");
    /// <summary>
    /// "args.Value is true" is true only when the checkbox reports the boolean true. A null success
    /// key means a successful toggle clears the notice rather than showing one.
    /// </summary>
    private Task AutoRenewAsync(CertificateItem item, ChangeEventArgs args) => RunAsync(() => Client.SetCertificateAutoRenewAsync(item.Id, args.Value is true), null);
    /// <summary>
    /// A null id is what the installation link above passes.
    /// </summary>
    private Task ActivateAsync(long? id) => RunAsync(() => Client.ActivateCertificateAsync(id), "CertificateActivated");

    /// <summary>
    /// The dialog closes after RunAsync returns, even when RunAsync skipped the call because busy
    /// was set or the server reported a failure code.
    /// </summary>
    private async Task DeleteAsync(CertificateItem item)
    {
        await RunAsync(() => Client.DeleteCertificateAsync(item.Id), null);
        deleting = null;
    }

    /// <summary>
    /// Has no busy guard. A null result shows the unavailable notice; otherwise the dialog opens
    /// and any earlier notice is cleared.
    /// </summary>
    private async Task DownloadAsync(CertificateItem item)
    {
        download = await Client.DownloadCertificateAsync(item.Id);
        notice = download is null ? "WorkspaceAction_Unavailable" : null;
    }

    /// <summary>
    /// Shared path for simple actions. "Saved" or "Started" sets the given success key, which may
    /// be null. Any other code becomes a "WorkspaceAction_" key. The page reloads in both cases, so
    /// the table always reflects the server after the call.
    /// </summary>
    private async Task RunAsync(Func<Task<WorkspaceAction>> action, string? success)
    {
        if (busy) return;
        busy = true;
        try
        {
            var result = await action();
            notice = result.Code is "Saved" or "Started" ? success : "WorkspaceAction_" + result.Code;
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Stops polling so no reload is scheduled on a component that is gone.
    /// </summary>
    public void Dispose() => timer?.Dispose();

    /// <summary>What is being asked for.</summary>
    private sealed class RequestDraft
    {
        /// <summary>
        /// The domain text is sent exactly as typed; how it is split into domains is left to the
        /// server.
        /// </summary>
        public string Domains { get; set; } = "";
        public string Email { get; set; } = "";
        public bool AcceptTerms { get; set; }
        public bool Staging { get; set; }
    }

    /// <summary>A certificate the operator brings instead of having it fetched.</summary>
    private sealed class UploadDraft
    {
        /// <summary>
        /// The certificate file as base64, null until a file has been read. UploadAsync requires it
        /// before sending.
        /// </summary>
        public string? Data { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Text of a separate key file, if one was chosen.
        /// </summary>
        public string? KeyPem { get; set; }
        /// <summary>
        /// Name of the chosen certificate file, sent along with Data.
        /// </summary>
        public string FileName { get; set; } = "";
    }
}
