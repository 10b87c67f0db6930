/*
 * A routed Blazor page builds its form by hand in BuildRenderTree and keeps the subject, type,
 * priority and message in private fields. Each input writes its field back through a ValueChanged
 * callback. SubmitAsync checks those fields, sends one create request through
 * SupportTicketCloudService, and on success navigates to the new ticket's page. The _saving flag
 * links rendering and submitting: while the request is pending it disables both buttons and shows
 * a spinner in place of the send icon. The back and cancel buttons both go to /support without
 * saving anything.
 */
namespace IxveRo.Components.Pages;

using global::MudBlazor;
using global::Microsoft.AspNetCore.Components;
using global::Microsoft.AspNetCore.Components.Rendering;
using global::Microsoft.AspNetCore.Components.Web;
using IxveRo.Services.Cloud;

[Route("/support/new")]
public class SupportTicketNewPage : ComponentBase
{
    /// <summary>
    /// SVG path markup handed to MudIcon as its Icon parameter; the strings are passed through as
    /// icon content and nothing here reads them.
    /// </summary>
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string HeadsetIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\" opacity=\".1\"/><path d=\"M12 1c-4.97 0-9 4.03-9 9v7c0 1.66 1.34 3 3 3h3v-8H5v-2c0-3.87 3.13-7 7-7s7 3.13 7 7v2h-4v8h4v1h-7v2h6c1.66 0 3-1.34 3-3V10c0-4.97-4.03-9-9-9z\"/>";
    private const string SendIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SupportTicketCloudService Support { get; set; } = default!;

    /// <summary>
    /// Form state that lives only in this component instance; _type and _priority start with preset
    /// values, which are sent unchanged if the user never touches the selects.
    /// </summary>
    private string _subject = "";
    private string _type = "Technical";
    private string _priority = "Normal";
    private string _description = "";
    /// <summary>
    /// True only while CreateAsync is being awaited in SubmitAsync; BuildRenderTree reads it to
    /// disable both buttons and choose spinner or icon.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, and Blazor's diffing
    /// matches frames across renders by them, so reordering or reusing them changes how updates are
    /// applied; items emitted in the loops below repeat the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Yeni Sohbet | Yardım Merkezi")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nx-support-shell");

        // Header
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "nx-support-header");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nx-support-header-main");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "nx-support-back");
        // Leaves without any check, so text typed into the form is discarded.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/support")));
        builder.AddAttribute(14, "title", "Geri");
        builder.OpenComponent<MudIcon>(15);
        builder.AddComponentParameter(16, "Icon", BackIcon);
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(19, "<div><h1 class=\"nx-support-title\">Yeni Sohbet</h1>\n                <p class=\"nx-support-sub\">Destek ekibimize yazın</p></div>");
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "nx-support-body");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "nx-support-form-card");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "nx-support-form-hero");
        builder.OpenComponent<MudIcon>(27);
        builder.AddComponentParameter(28, "Icon", HeadsetIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(30, "<div><div class=\"fw-bold\">Destek ekibimize yazın</div>\n                    <div class=\"nx-support-sub mb-0\">Sorununuzu yazın, ekibimiz sohbet üzerinden yanıtlasın.</div></div>");
        builder.CloseElement();

        // Subject
        builder.OpenComponent<MudTextField<string>>(32);
        builder.AddComponentParameter(33, "Label", "Konu");
        builder.AddComponentParameter(34, "Variant", Variant.Outlined);
        builder.AddComponentParameter(35, "Margin", Margin.Dense);
        // Caps the subject input at 250 characters; the message field below has no such limit
        // here.
        builder.AddComponentParameter(36, "MaxLength", 250);
        // Immediate makes ValueChanged fire on each input rather than on blur, so _subject already
        // holds the latest text when the send button is clicked.
        builder.AddComponentParameter(37, "Immediate", true);
        builder.AddComponentParameter(38, "Placeholder", "Kısaca ne hakkında? Örn: POS senkron hatası");
        builder.AddComponentParameter(39, "Class", "mb-2");
        builder.AddComponentParameter(40, "Value", _subject);
        // Together with Value this forms two-way binding; because the callback is created with
        // this as receiver, the component re-renders after the field is set.
        builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _subject = value));
        builder.CloseComponent();

        // Type and priority
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "nx-support-form-row");

        builder.OpenComponent<MudSelect<string>>(45);
        builder.AddComponentParameter(46, "Label", "Talep türü");
        builder.AddComponentParameter(47, "Variant", Variant.Outlined);
        builder.AddComponentParameter(48, "Margin", Margin.Dense);
        builder.AddComponentParameter(49, "Value", _type);
        builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _type = value));
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(items =>
        {
            // Each entry is a pair: Item1 is the value stored in _type and sent to the service,
            // and Item2 is the label shown to the user.
            foreach (var t in SupportTicketLabels.Types)
            {
                items.OpenComponent<MudSelectItem<string>>(52);
                items.AddComponentParameter(53, "Value", t.Item1);
                items.AddAttribute(54, "ChildContent", (RenderFragment)(label => label.AddContent(55, t.Item2)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(57);
        builder.AddComponentParameter(58, "Label", "Öncelik");
        builder.AddComponentParameter(59, "Variant", Variant.Outlined);
        builder.AddComponentParameter(60, "Margin", Margin.Dense);
        builder.AddComponentParameter(61, "Value", _priority);
        builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _priority = value));
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(items =>
        {
            // Same pairing as the type list: Item1 goes into _priority, Item2 is displayed.
            foreach (var p in SupportTicketLabels.Priorities)
            {
                items.OpenComponent<MudSelectItem<string>>(64);
                items.AddComponentParameter(65, "Value", p.Item1);
                items.AddAttribute(66, "ChildContent", (RenderFragment)(label => label.AddContent(67, p.Item2)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Message
        builder.OpenComponent<MudTextField<string>>(69);
        builder.AddComponentParameter(70, "Label", "Mesaj");
        builder.AddComponentParameter(71, "Variant", Variant.Outlined);
        builder.AddComponentParameter(72, "Lines", 5);
        builder.AddComponentParameter(73, "Immediate", true);
        builder.AddComponentParameter(74, "Placeholder", "Sorununuzu, hata mesajını veya beklentinizi yazın…");
        builder.AddComponentParameter(75, "Class", "mb-2");
        builder.AddComponentParameter(76, "Value", _description);
        builder.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
        builder.CloseComponent();

        // Actions
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "nx-support-form-actions");

        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "class", "nx-support-cta");
        // Bound to _saving; when false Blazor leaves the disabled attribute out entirely, so the
        // button is enabled.
        builder.AddAttribute(84, "disabled", _saving);
        // For an async handler Blazor renders once when the handler first yields and again when it
        // finishes, which is what lets the spinner appear during the request.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        if (_saving)
        {
            builder.OpenComponent<MudProgressCircular>(86);
            builder.AddComponentParameter(87, "Size", Size.Small);
            builder.AddComponentParameter(88, "Indeterminate", true);
            builder.AddComponentParameter(89, "Class", "mr-2");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudIcon>(90);
            builder.AddComponentParameter(91, "Icon", SendIcon);
            builder.AddComponentParameter(92, "Size", Size.Small);
            builder.CloseComponent();
        }
        builder.AddMarkupContent(93, "<span>Sohbeti Başlat</span>");
        builder.CloseElement();

        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "nx-support-ghost");
        builder.AddAttribute(98, "disabled", _saving);
        // Also disabled while saving, so the user cannot navigate away mid-request through this
        // button.
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/support")));
        builder.AddMarkupContent(100, "Vazgeç");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on the send button: validates, posts the request, then reports the result through the
    /// snackbar or by navigation.
    /// </summary>
    private async Task SubmitAsync()
    {
        // Whitespace-only text counts as missing; type and priority are not checked because the
        // selects always hold some value.
        if (string.IsNullOrWhiteSpace(_subject) || string.IsNullOrWhiteSpace(_description))
        {
            Snackbar.Add("Konu ve mesaj zorunludur.", Severity.Warning);
            return;
        }

        // Set before the first await so the intermediate render already shows the disabled buttons
        // and spinner, which blocks a second click during the request.
        _saving = true;
        try
        {
            // Subject and message are trimmed before sending, while type and priority go out
            // exactly as selected.
            var r = await Support.CreateAsync(new SupportTicketCreateRequestDto
            {
                Subject = _subject.Trim(),
                Type = _type,
                Priority = _priority,
                Description = _description.Trim()
            });

            // Success needs all three: Ok set, a non-null TicketId bound to id, and id not
            // Guid.Empty. For example, Ok true with a null Value or null TicketId still takes the
            // error branch.
            if (!r.Ok || r.Value?.TicketId is not { } id || id == Guid.Empty)
            {
                // The message falls back in order: the transport error, then the server's message
                // in the payload, then a fixed generic text.
                Snackbar.Add(r.Error ?? r.Value?.Message ?? "Talep oluşturulamadı.", Severity.Error);
                return;
            }

            Snackbar.Add("Sohbet başlatıldı.", Severity.Success);
            // The D format writes the Guid as 32 hex digits in hyphenated groups, giving a route
            // of the form /support/{guid}.
            Nav.NavigateTo($"/support/{id:D}");
        }
        finally
        {
            // Runs on the validation-passed paths, both the failure return and the success
            // navigation, and also when CreateAsync throws; the exception still propagates after
            // _saving is cleared.
            _saving = false;
        }
    }
}
