/*
 * Renders the new-conversation form of CaChat as a render tree: a row of five type buttons that
 * call SetConvMode, then one section chosen by _newConvMode, then a required title field and an
 * optional first-message field. Every control reads component state (_newConvMode, the selected
 * ids, _staffList, _clientsList, _clientUsersList, _consultantsList, _newConvSelectedMemberIds)
 * and changes it only through event callbacks bound to this component. Each click or selection
 * therefore re-renders the form from the updated fields. NewConversationFormTypeInference supplies
 * helpers that pass each attribute value through unchanged at its declared type, and two helpers
 * that emit the generic MudTextField components.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Npgsql;
using GARRORA.Data;
using GARRORA.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace GARRORA.Components.Pages.CA
{
    public partial class CaChat : ComponentBase, IDisposable
    {
        /// <summary>
        /// Emits the whole form into the caller's builder, so the caller decides where the form
        /// sits. The integer passed with each call is a fixed sequence number from 507 to 727.
        /// Blazor's diff matches frames by these numbers between renders, so each one must stay a
        /// constant literal tied to its position in this method; computing them or reordering them
        /// would make the diff rebuild or mismatch frames. Inside lambdas and loops the numbering
        /// continues from the enclosing code rather than restarting.
        /// </summary>
        private void RenderNewConversationForm(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
        {
            // Outermost column container with vertical gaps. It stays open until the final
            // CloseElement, so every section and both text fields below are its children.
            __builder2.OpenElement(507, "div");
            __builder2.AddAttribute(508, "class", "d-flex flex-column gap-3 py-1");
            // Wrapper that holds the static label and the button row. It is closed by the second
            // of the two CloseElement calls after the last button.
            __builder2.OpenElement(509, "div");
            // Raw markup for the section label. It is added as a markup string, so any change here
            // must remain valid HTML; the trailing newline and spaces become a whitespace text
            // node.
            __builder2.AddMarkupContent(510, "<label class=\"form-label font-weight-bold mb-1 d-block\" style=\"font-size: 13px;\">Conversation Type</label>\n                ");
            // Flex row that wraps the five type buttons onto further lines when space runs out.
            __builder2.OpenElement(511, "div");
            __builder2.AddAttribute(512, "class", "d-flex gap-2 flex-wrap");
            // First of five MudButton type selectors. All five share one pattern: Filled when
            // _newConvMode equals their own mode string, Outlined otherwise, each with its own
            // Color, and an OnClick that passes that same string to SetConvMode.
            __builder2.OpenComponent<global::MudBlazor.MudButton>(513);
            // Exactly one button looks Filled whenever _newConvMode holds one of the five strings;
            // if it holds anything else, all five show Outlined.
            __builder2.AddComponentParameter(514, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(_newConvMode == "DIRECT_STAFF" ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(515, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_37(global::MudBlazor.Color.Primary));
            __builder2.AddComponentParameter(516, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_38(global::MudBlazor.Size.Small));
            // StartIcon takes SVG path markup as a string. The string is handed to MudButton as is
            // and is not checked here.
            __builder2.AddComponentParameter(517, "StartIcon", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_39("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>"));
            // The lambda ignores the MouseEventArgs and calls SetConvMode("DIRECT_STAFF"). Because
            // the callback's receiver is this component, Blazor re-renders the component after the
            // handler returns, and the mode checks below then pick the matching section.
            __builder2.AddComponentParameter(518, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_40<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => SetConvMode("DIRECT_STAFF")
            )));
            // Button caption, given as a child RenderFragment. It uses a nested builder
            // (__builder3) whose sequence numbers continue from the outer numbering.
            __builder2.AddAttribute(519, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(520, "\n                        1-on-1 Colleague (Staff)\n                    ");
            }
            ));
            // Ends the first button. Every OpenComponent in this method is matched by a
            // CloseComponent in the same builder scope; a missing or extra one would nest later
            // components inside the wrong parent.
            __builder2.CloseComponent();
            // Whitespace text between the buttons; the row's spacing comes from the gap-2 class
            // rather than from this text.
            __builder2.AddMarkupContent(521, "\n                    ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(522);
            // Same Filled/Outlined rule as the first button, keyed on "DIRECT_CLIENT". This is the
            // mode whose section shows the client organization select and, once contacts exist,
            // the contact select.
            __builder2.AddComponentParameter(523, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(_newConvMode == "DIRECT_CLIENT" ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
            // Success color distinguishes the client button. The color is fixed; only the Variant
            // reflects the current mode.
            __builder2.AddComponentParameter(524, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_37(global::MudBlazor.Color.Success));
            __builder2.AddComponentParameter(525, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_38(global::MudBlazor.Size.Small));
            __builder2.AddComponentParameter(526, "StartIcon", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_39("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>"));
            // Sets the mode to "DIRECT_CLIENT". The same mode string is compared again further
            // down to render the client organization section.
            __builder2.AddComponentParameter(527, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_40<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => SetConvMode("DIRECT_CLIENT")
            )));
            __builder2.AddAttribute(528, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(529, "\n                        Client Direct\n                    ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(530, "\n                    ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(531);
            // Button for "DIRECT_CONSULTANT". It is Filled only when that exact string is the
            // current mode.
            __builder2.AddComponentParameter(532, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(_newConvMode == "DIRECT_CONSULTANT" ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(533, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_37(global::MudBlazor.Color.Warning));
            __builder2.AddComponentParameter(534, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_38(global::MudBlazor.Size.Small));
            // Replace runs on every render and swaps one substring in the path data before the
            // result reaches StartIcon, so the button never receives the literal as written. The
            // swap affects only the icon drawing.
            __builder2.AddComponentParameter(535, "StartIcon", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_39("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 12c1.38 0 2.49-1.12 2.49-2.5S17.88 7 16.5 7C15.12 7 14 8.12 14 9.5s1.12 2.5 2.5 2.5zM9 11c1.66 0 2.99-1.34 2.99-3S10.66 5 9 5C7.34 5 6 6.34 6 8s1.34 3 3 3zm7.5 3c-1.830-5.5.92-5.5 2.75V19h11v-2.25c0-1.83-3.67-2.75-5.5-2.75zM9 13c-2.33 0-7 1.17-7 3.5V19h7v-2.25c0-.85.33-2.34 2.37-3.47C10.5 13.1 9.66 13 9 13z\"/>".Replace("1.830-5.5", "1.83 0-5.5")));
            // Switches to "DIRECT_CONSULTANT". The section below then lists _consultantsList in a
            // required select.
            __builder2.AddComponentParameter(536, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_40<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => SetConvMode("DIRECT_CONSULTANT")
            )));
            __builder2.AddAttribute(537, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(538, "\n                        Consultant / CA\n                    ");
            }
            ));
            __builder2.CloseComponent();
            // Whitespace text between buttons, like the others in this row.
            __builder2.AddMarkupContent(539, "\n                    ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(540);
            // Button for "INTERNAL_FIRM". That mode's section is an alert plus a staff chip
            // picker, and the picker appears only when _staffList has entries.
            __builder2.AddComponentParameter(541, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(_newConvMode == "INTERNAL_FIRM" ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(542, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_37(global::MudBlazor.Color.Info));
            __builder2.AddComponentParameter(543, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_38(global::MudBlazor.Size.Small));
            __builder2.AddComponentParameter(544, "StartIcon", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_39("<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,18H6l0-1.61c0-1.18,0.68-2.26,1.76-2.73 C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1 C4.76,14.04,4.39,14,4,14c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85 C21.93,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M12,6c1.66,0,3,1.34,3,3 c0,1.66-1.34,3-3,3s-3-1.34-3-3C9,7.34,10.34,6,12,6z\"/></g>"));
            // Switches to "INTERNAL_FIRM". The chip picker there writes into
            // _newConvSelectedMemberIds, the same collection the "CLIENT_GENERAL" picker uses.
            __builder2.AddComponentParameter(545, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_40<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => SetConvMode("INTERNAL_FIRM")
            )));
            __builder2.AddAttribute(546, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(547, "\n                        Practice Group\n                    ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(548, "\n                    ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(549);
            // Button for "CLIENT_GENERAL", using the Secondary color. Its section combines the
            // client organization select with a chip picker of clients and staff.
            __builder2.AddComponentParameter(550, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(_newConvMode == "CLIENT_GENERAL" ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(551, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_37(global::MudBlazor.Color.Secondary));
            __builder2.AddComponentParameter(552, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_38(global::MudBlazor.Size.Small));
            __builder2.AddComponentParameter(553, "StartIcon", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_39("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>"));
            // Switches to "CLIENT_GENERAL". This method never clears _newConvSelectedMemberIds, so
            // chips picked under another mode still show as selected here.
            __builder2.AddComponentParameter(554, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_40<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => SetConvMode("CLIENT_GENERAL")
            )));
            __builder2.AddAttribute(555, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(556, "\n                        Client Team Channel\n                    ");
            }
            ));
            __builder2.CloseComponent();
            // Closes the button row opened for the flex-wrap container.
            __builder2.CloseElement();
            // Closes the wrapper around the label and the button row. After this point all content
            // goes directly into the outer column.
            __builder2.CloseElement();
            __builder2.AddMarkupContent(557, "\n\n            ");
            // Thin divider between the type picker and the mode-specific fields, rendered in every
            // mode.
            __builder2.OpenComponent<global::MudBlazor.MudDivider>(558);
            __builder2.AddComponentParameter(559, "Class", "my-1");
            __builder2.CloseComponent();
            // The five mode blocks are separate if statements rather than else-if branches. Each
            // compares against a different literal, so at most one block renders; when
            // _newConvMode matches none of them, only the buttons, divider and the two text fields
            // appear.
            if (_newConvMode == "DIRECT_STAFF")
            {
                // Dense info alert describing the staff direct mode. Every mode except
                // "CLIENT_GENERAL" opens its section with a similar alert.
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(560);
                __builder2.AddComponentParameter(561, "Severity", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSeverity_41(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(562, "Dense", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_42(true));
                __builder2.AddComponentParameter(563, "Class", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_43("py-1"));
                __builder2.AddComponentParameter(564, "Style", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_44("font-size: 12px;"));
                __builder2.AddAttribute(565, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(566, "\n                    Start private direct messaging with a specific professional or colleague in your practice.\n                ");
                }
                ));
                __builder2.CloseComponent();
                // Staff select typed as Guid? so that null can stand for "nothing chosen". The
                // value shown comes from _newConvSelectedStaffId.
                __builder2.OpenComponent<global::MudBlazor.MudSelect<Guid?>>(567);
                // Value is a one-way read of _newConvSelectedStaffId. The select shows a new
                // choice only after the handler below stores it and the component re-renders.
                __builder2.AddComponentParameter(568, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_45<global::System.Nullable<System.Guid>>(this, _newConvSelectedStaffId));
                // ValueChanged goes to OnStaffMemberSelected instead of a plain assignment. That
                // handler must update _newConvSelectedStaffId, otherwise the select keeps showing
                // the previous choice after each re-render.
                __builder2.AddComponentParameter(569, "ValueChanged", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_46<global::System.Nullable<System.Guid>>(this, EventCallback.Factory.Create<global::System.Nullable<System.Guid>>(this, OnStaffMemberSelected)));
                __builder2.AddComponentParameter(570, "Label", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_47("Select Specific Staff Member *"));
                __builder2.AddComponentParameter(571, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_48(global::MudBlazor.Variant.Outlined));
                __builder2.AddComponentParameter(572, "Margin", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_49(global::MudBlazor.Margin.Dense));
                // Required marks the select for MudBlazor's required-field handling, and the label
                // carries an asterisk to match. Nothing in this method stops a conversation from
                // being created without a choice.
                __builder2.AddComponentParameter(573, "Required", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_50(true));
                __builder2.AddAttribute(574, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(575);
                    // First option with value default(Guid?), which is null. Selecting it reports
                    // null through ValueChanged and shows the placeholder text.
                    __builder3.AddComponentParameter(576, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_51<global::System.Nullable<System.Guid>>(this, default(global::System.Nullable<System.Guid>)));
                    __builder3.AddAttribute(577, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(578, "-- Choose Colleague --");
                    }
                    ));
                    __builder3.CloseComponent();
                    // One option per staff record, in list order. Each pass reuses sequence
                    // numbers 579 to 584, and Blazor matches repeated siblings in order, since no
                    // key is set.
                    foreach (var s in _staffList)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(579);
                        // new Guid?(s.UserId) wraps the record's id so its type matches the
                        // select's Guid? type parameter; this requires UserId to be a Guid.
                        __builder3.AddComponentParameter(580, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_52<global::System.Nullable<System.Guid>>(this, new Guid?(s.UserId)));
                        __builder3.AddAttribute(581, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // The label is three text nodes. A record with FullName "A" and
                            // RoleOrOrg "B" renders as "A - B"; a null part adds no text but the "
                            // - " separator stays.
                            __builder4.AddContent(582, s.FullName);
                            __builder4.AddContent(583, " - ");
                            __builder4.AddContent(584, s.RoleOrOrg);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
            }
            // Client direct section: an alert, a required organization select, and a contact
            // select that appears only once _clientUsersList has entries.
            if (_newConvMode == "DIRECT_CLIENT")
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(585);
                __builder2.AddComponentParameter(586, "Severity", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSeverity_53(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(587, "Dense", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_54(true));
                __builder2.AddComponentParameter(588, "Class", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_55("py-1"));
                __builder2.AddComponentParameter(589, "Style", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_56("font-size: 12px;"));
                __builder2.AddAttribute(590, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(591, "\n                    Select the client enterprise and the specific person or director to chat with.\n                ");
                }
                ));
                __builder2.CloseComponent();
                // Organization select bound to _newConvClientOrgId. The "CLIENT_GENERAL" section
                // binds the same field to the same handler, so a chosen organization stays
                // selected when switching between those two modes.
                __builder2.OpenComponent<global::MudBlazor.MudSelect<Guid?>>(592);
                __builder2.AddComponentParameter(593, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_45<global::System.Nullable<System.Guid>>(this, _newConvClientOrgId));
                // OnClientOrgChangedAsync receives the new organization id, or null for the
                // placeholder. This method only reads _clientUsersList, so the contact select
                // below depends on that list being refreshed elsewhere after the change.
                __builder2.AddComponentParameter(594, "ValueChanged", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_46<global::System.Nullable<System.Guid>>(this, EventCallback.Factory.Create<global::System.Nullable<System.Guid>>(this, OnClientOrgChangedAsync)));
                __builder2.AddComponentParameter(595, "Label", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_57("Client Organization *"));
                __builder2.AddComponentParameter(596, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_58(global::MudBlazor.Variant.Outlined));
                __builder2.AddComponentParameter(597, "Margin", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_59(global::MudBlazor.Margin.Dense));
                __builder2.AddComponentParameter(598, "Required", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_60(true));
                __builder2.AddAttribute(599, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(600);
                    // Null placeholder option, built with the same helper as the staff
                    // placeholder.
                    __builder3.AddComponentParameter(601, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_51<global::System.Nullable<System.Guid>>(this, default(global::System.Nullable<System.Guid>)));
                    __builder3.AddAttribute(602, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(603, "-- Select Client Entity --");
                    }
                    ));
                    __builder3.CloseComponent();
                    // _clientsList items are read as tuples: Item1 is the Guid placed in the
                    // option value, Item2 is the text shown. Each pass reuses sequence numbers 604
                    // to 607.
                    foreach (var c in _clientsList)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(604);
                        __builder3.AddComponentParameter(605, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_52<global::System.Nullable<System.Guid>>(this, new Guid?(c.Item1)));
                        __builder3.AddAttribute(606, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddContent(607, c.Item2);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
                // The contact select appears only when _clientUsersList has at least one entry.
                // With an empty list the section ends after the organization select.
                if (_clientUsersList.Any())
                {
                    __builder2.OpenComponent<global::MudBlazor.MudSelect<Guid?>>(608);
                    // Bound one way to _newConvSelectedClientUserId, like the other selects.
                    __builder2.AddComponentParameter(609, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_45<global::System.Nullable<System.Guid>>(this, _newConvSelectedClientUserId));
                    // Changes go to OnClientUserIdChanged. This select has no Required parameter,
                    // so null is a valid final choice.
                    __builder2.AddComponentParameter(610, "ValueChanged", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_61<global::System.Nullable<System.Guid>>(this, EventCallback.Factory.Create<global::System.Nullable<System.Guid>>(this, OnClientUserIdChanged)));
                    __builder2.AddComponentParameter(611, "Label", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_62("Specific Client Contact / Person"));
                    __builder2.AddComponentParameter(612, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_63(global::MudBlazor.Variant.Outlined));
                    __builder2.AddComponentParameter(613, "Margin", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_64(global::MudBlazor.Margin.Dense));
                    __builder2.AddAttribute(614, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(615);
                        __builder3.AddComponentParameter(616, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_65<global::System.Nullable<System.Guid>>(this, default(global::System.Nullable<System.Guid>)));
                        __builder3.AddAttribute(617, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // Null here is labeled as all client representatives, so leaving this
                            // select untouched does not mean the field is missing.
                            __builder4.AddContent(618, "-- All Client Representatives --");
                        }
                        ));
                        __builder3.CloseComponent();
                        // One option per client user, reusing sequence numbers 619 to 625 on each
                        // pass.
                        foreach (var u in _clientUsersList)
                        {
                            __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(619);
                            __builder3.AddComponentParameter(620, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_66<global::System.Nullable<System.Guid>>(this, new Guid?(u.UserId)));
                            __builder3.AddAttribute(621, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                // Label format is "FullName (Email)". For a user "A" with email
                                // "a@x" the option reads "A (a@x)"; a null email leaves "A ()".
                                __builder4.AddContent(622, u.FullName);
                                __builder4.AddContent(623, " (");
                                __builder4.AddContent(624, u.Email);
                                __builder4.AddContent(625, ")");
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                    }
                    ));
                    __builder2.CloseComponent();
                }
            }
            // Consultant section: an alert and a required select filled from _consultantsList,
            // with no follow-up controls.
            if (_newConvMode == "DIRECT_CONSULTANT")
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(626);
                __builder2.AddComponentParameter(627, "Severity", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSeverity_67(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(628, "Dense", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_68(true));
                __builder2.AddComponentParameter(629, "Class", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_69("py-1"));
                __builder2.AddComponentParameter(630, "Style", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_70("font-size: 12px;"));
                __builder2.AddAttribute(631, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(632, "\n                    Connect with an external tax advisor, legal consultant, or partner CA firm.\n                ");
                }
                ));
                __builder2.CloseComponent();
                __builder2.OpenComponent<global::MudBlazor.MudSelect<Guid?>>(633);
                // Bound one way to _newConvSelectedConsultantId; OnConsultantSelected must store
                // the new value for the choice to persist across renders.
                __builder2.AddComponentParameter(634, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_45<global::System.Nullable<System.Guid>>(this, _newConvSelectedConsultantId));
                __builder2.AddComponentParameter(635, "ValueChanged", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_46<global::System.Nullable<System.Guid>>(this, EventCallback.Factory.Create<global::System.Nullable<System.Guid>>(this, OnConsultantSelected)));
                __builder2.AddComponentParameter(636, "Label", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_71("Select Consultant / CA Professional *"));
                __builder2.AddComponentParameter(637, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_72(global::MudBlazor.Variant.Outlined));
                __builder2.AddComponentParameter(638, "Margin", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_73(global::MudBlazor.Margin.Dense));
                __builder2.AddComponentParameter(639, "Required", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_74(true));
                __builder2.AddAttribute(640, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(641);
                    // Null placeholder option, selected whenever _newConvSelectedConsultantId is
                    // null.
                    __builder3.AddComponentParameter(642, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_75<global::System.Nullable<System.Guid>>(this, default(global::System.Nullable<System.Guid>)));
                    __builder3.AddAttribute(643, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(644, "-- Choose Consultant / Professional --");
                    }
                    ));
                    __builder3.CloseComponent();
                    // _consultantsList items expose UserId, FullName and RoleOrOrg, the same
                    // fields used by the staff options. The label format differs: parentheses
                    // here, a dash for staff.
                    foreach (var c in _consultantsList)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(645);
                        __builder3.AddComponentParameter(646, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_76<global::System.Nullable<System.Guid>>(this, new Guid?(c.UserId)));
                        __builder3.AddAttribute(647, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddContent(648, c.FullName);
                            __builder4.AddContent(649, " (");
                            __builder4.AddContent(650, c.RoleOrOrg);
                            // The closing parenthesis is added as markup together with trailing
                            // whitespace. The option text therefore reads "FullName (RoleOrOrg)"
                            // followed by a whitespace node.
                            __builder4.AddMarkupContent(651, ")\n                        ");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
            }
            // Practice group section: an alert, then a chip picker of staff that toggles entries
            // in _newConvSelectedMemberIds.
            if (_newConvMode == "INTERNAL_FIRM")
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(652);
                __builder2.AddComponentParameter(653, "Severity", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSeverity_77(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(654, "Dense", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_78(true));
                __builder2.AddComponentParameter(655, "Class", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_79("py-1"));
                __builder2.AddComponentParameter(656, "Style", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_80("font-size: 12px;"));
                __builder2.AddAttribute(657, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(658, "\n                    Create a multi-user channel for your audit, filing, or tax review team.\n                ");
                }
                ));
                __builder2.CloseComponent();
                // With an empty _staffList no picker, label or container is rendered, and the
                // section is just the alert.
                if (_staffList.Any())
                {
                    __builder2.OpenElement(659, "div");
                    __builder2.AddMarkupContent(660, "<label class=\"form-label font-weight-bold mb-1 d-block\" style=\"font-size: 12px;\">Add Practice Members to Channel:</label>\n                        ");
                    __builder2.OpenElement(661, "div");
                    __builder2.AddAttribute(662, "class", "d-flex flex-wrap gap-1 pa-2 rounded border");
                    // The chip container is capped at 120px with vertical scrolling, so a long
                    // staff list stays inside a fixed area instead of pushing the title field
                    // down.
                    __builder2.AddAttribute(663, "style", "max-height: 120px; overflow-y: auto; background-color: #F8FAFC;");
                    foreach (var s in _staffList)
                    {
                        // Selection state is computed per chip at render time from
                        // _newConvSelectedMemberIds.Contains. A chip changes appearance only after
                        // ToggleMemberSelection has run and the component has re-rendered.
                        var isMemberSelected = _newConvSelectedMemberIds.Contains(s.UserId);
                        __builder2.OpenComponent<global::MudBlazor.MudChip<string>>(664);
                        __builder2.AddComponentParameter(665, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_81(global::MudBlazor.Size.Small));
                        // Selected chips are Primary and Filled; unselected chips are Default and
                        // Outlined.
                        __builder2.AddComponentParameter(666, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_82(isMemberSelected ? global::MudBlazor.Color.Primary : global::MudBlazor.Color.Default));
                        __builder2.AddComponentParameter(667, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_83(isMemberSelected ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
                        // Since C# 5, each foreach pass has its own loop variable, so each chip's
                        // lambda captures its own s. Clicking the third chip therefore toggles the
                        // third staff member's UserId, not the last one's.
                        __builder2.AddComponentParameter(668, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_84<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        () => ToggleMemberSelection(s.UserId)
                        )));
                        __builder2.AddAttribute(669, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            // The text prefix mirrors the state: "✓ " when the id is in the
                            // collection, "+ " when it is not, followed by the full name.
                            __builder3.AddContent(670, isMemberSelected ? "✓ " : "+ ");
                            __builder3.AddContent(671, s.FullName);
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            // Client team section: it has no alert and starts directly with the organization
            // select shared with "DIRECT_CLIENT".
            if (_newConvMode == "CLIENT_GENERAL")
            {
                __builder2.OpenComponent<global::MudBlazor.MudSelect<Guid?>>(672);
                __builder2.AddComponentParameter(673, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_45<global::System.Nullable<System.Guid>>(this, _newConvClientOrgId));
                // Same handler as the "DIRECT_CLIENT" organization select, so both modes react to
                // an organization change in the same way.
                __builder2.AddComponentParameter(674, "ValueChanged", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_46<global::System.Nullable<System.Guid>>(this, EventCallback.Factory.Create<global::System.Nullable<System.Guid>>(this, OnClientOrgChangedAsync)));
                __builder2.AddComponentParameter(675, "Label", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateString_85("Client Organization *"));
                __builder2.AddComponentParameter(676, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_86(global::MudBlazor.Variant.Outlined));
                __builder2.AddComponentParameter(677, "Margin", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_87(global::MudBlazor.Margin.Dense));
                __builder2.AddComponentParameter(678, "Required", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateBool_88(true));
                __builder2.AddAttribute(679, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(680);
                    // Null placeholder option, built with its own helper but producing the same
                    // null value as the other placeholders.
                    __builder3.AddComponentParameter(681, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_89<global::System.Nullable<System.Guid>>(this, default(global::System.Nullable<System.Guid>)));
                    __builder3.AddAttribute(682, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(683, "-- Select Client Entity --");
                    }
                    ));
                    __builder3.CloseComponent();
                    foreach (var c in _clientsList)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<Guid?>>(684);
                        // Option values again come from Item1 of each _clientsList tuple, with
                        // Item2 as the text.
                        __builder3.AddComponentParameter(685, "Value", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateT_90<global::System.Nullable<System.Guid>>(this, new Guid?(c.Item1)));
                        __builder3.AddAttribute(686, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddContent(687, c.Item2);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
                // The participant panel appears when either list has entries. With no client users
                // but some staff it still shows, listing staff chips only.
                if (_clientUsersList.Any() || _staffList.Any())
                {
                    __builder2.OpenElement(688, "div");
                    // The ampersand is written as an HTML entity because this string is inserted
                    // as raw markup.
                    __builder2.AddMarkupContent(689, "<label class=\"form-label font-weight-bold mb-1 d-block\" style=\"font-size: 12px;\">Invite Participants (Staff &amp; Client Reps):</label>\n                        ");
                    __builder2.OpenElement(690, "div");
                    __builder2.AddAttribute(691, "class", "d-flex flex-wrap gap-1 pa-2 rounded border");
                    // Same 120px scroll limit as the practice group picker.
                    __builder2.AddAttribute(692, "style", "max-height: 120px; overflow-y: auto; background-color: #F8FAFC;");
                    // Client chips come first, then staff chips, each group in list order.
                    foreach (var u in _clientUsersList)
                    {
                        // Client and staff chips test and toggle the same collection. If one id
                        // appears in both lists, both chips show the same state, and clicking
                        // either toggles it.
                        var isSel = _newConvSelectedMemberIds.Contains(u.UserId);
                        __builder2.OpenComponent<global::MudBlazor.MudChip<string>>(693);
                        __builder2.AddComponentParameter(694, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_91(global::MudBlazor.Size.Small));
                        // Selected client chips use Success and selected staff chips use Primary,
                        // so the two groups remain distinct once selected.
                        __builder2.AddComponentParameter(695, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_92(isSel ? global::MudBlazor.Color.Success : global::MudBlazor.Color.Default));
                        __builder2.AddComponentParameter(696, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_93(isSel ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
                        __builder2.AddComponentParameter(697, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_94<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        () => ToggleMemberSelection(u.UserId)
                        )));
                        __builder2.AddAttribute(698, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddContent(699, isSel ? "✓ " : "+ ");
                            __builder3.AddContent(700, u.FullName);
                            // The " (Client)" suffix, with trailing whitespace, is added as markup
                            // after the name.
                            __builder3.AddMarkupContent(701, " (Client)\n                                ");
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    // Staff loop for the mixed picker. It reuses sequence numbers 702 to 710 on
                    // every pass, separate from the client loop's 693 to 701.
                    foreach (var s in _staffList)
                    {
                        var isSel = _newConvSelectedMemberIds.Contains(s.UserId);
                        __builder2.OpenComponent<global::MudBlazor.MudChip<string>>(702);
                        __builder2.AddComponentParameter(703, "Size", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateSize_95(global::MudBlazor.Size.Small));
                        __builder2.AddComponentParameter(704, "Color", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateColor_96(isSel ? global::MudBlazor.Color.Primary : global::MudBlazor.Color.Default));
                        __builder2.AddComponentParameter(705, "Variant", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_97(isSel ? global::MudBlazor.Variant.Filled : global::MudBlazor.Variant.Outlined));
                        // Captures this pass's s, so each staff chip toggles its own UserId.
                        __builder2.AddComponentParameter(706, "OnClick", global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_98<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        () => ToggleMemberSelection(s.UserId)
                        )));
                        __builder2.AddAttribute(707, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddContent(708, isSel ? "✓ " : "+ ");
                            __builder3.AddContent(709, s.FullName);
                            // The " (Staff)" suffix marks staff chips in the mixed list.
                            __builder3.AddMarkupContent(710, " (Staff)\n                                ");
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            // Title field rendered in every mode. The pairs here are sequence numbers and values:
            // 711 opens the component, then 712 Label, 713 Placeholder, 714 Variant, 715 Margin,
            // 716 Required=true, 717 Value=_newConvTitle, 718 ValueChanged. The callback is a
            // setter that assigns the typed text to _newConvTitle; _newConvTitle is passed a
            // second time only so the value type can be inferred.
            __Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMudTextField_2(__builder2, 711, 712, "Conversation / Topic Title *", 713, "e.g. Chat with Rajesh / Q3 Tax Review", 714, global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(global::MudBlazor.Variant.Outlined), 715, global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_64(global::MudBlazor.Margin.Dense), 716, 
            true, 717, _newConvTitle, 718, global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_99(this, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newConvTitle = __value, _newConvTitle))));
            __builder2.AddMarkupContent(719, "\n\n            ");
            // Optional first-message field, also present in every mode. The order is 720
            // component, 721 Label, 722 Placeholder, 723 Lines=2, 724 Variant, 725 Margin, 726
            // Value=_newConvInitialMessage, 727 ValueChanged, whose setter writes the text back
            // into _newConvInitialMessage. There is no Required parameter, so an empty message is
            // acceptable as far as this field is concerned.
            __Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMudTextField_3(__builder2, 720, 721, "Initial Message (Optional)", 722, "Type first greeting or instruction...", 723, 2, 724, global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateVariant_36(global::MudBlazor.Variant.Outlined), 725, global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateMargin_64(global::MudBlazor.Margin.Dense), 726, _newConvInitialMessage, 727, 
            global::__Blazor.GARRORA.Components.Pages.CA.CaChat.NewConversationFormTypeInference.CreateEventCallback_99(this, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newConvInitialMessage = __value, _newConvInitialMessage))));
            // Closes the outer column opened at the start of the method, ending the form.
            __builder2.CloseElement();
        }
    }
}
namespace __Blazor.GARRORA.Components.Pages.CA.CaChat
{
    /// <summary>
    /// Static helpers used only by RenderNewConversationForm. Most take a value and return it
    /// unchanged; their purpose is that each argument is checked against a fixed parameter type at
    /// the call site, and that the generic ones let C# infer T from the arguments. Each numbered
    /// variant serves particular call sites, and several are shared.
    /// </summary>
    internal static class NewConversationFormTypeInference
    {
        /// <summary>
        /// Returns its Variant unchanged. It is shared by the five type buttons and both text
        /// fields, so changing its signature affects all seven call sites.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_36(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper used only by the staff select's Variant.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_48(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper used only by the staff select's Margin.
        /// </summary>
        public static global::MudBlazor.Margin CreateMargin_49(global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Opens a MudTextField&lt;T&gt; and sets Label, Placeholder, Variant, Margin, Required,
        /// Value and ValueChanged, each under its own sequence number. T is inferred from __arg5
        /// and __arg6 together; the title field passes a callback built with Create&lt;string&gt;,
        /// so T resolves to string there.
        /// </summary>
        public static void CreateMudTextField_2<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.String __arg1, int __seq2, global::MudBlazor.Variant __arg2, int __seq3, global::MudBlazor.Margin __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, T __arg5, int __seq6, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg6)
        {
            // The component's sequence number comes from the caller (711 for the title field).
            // Sequence numbers stay literal and stable, even though this helper is shared.
            __builder.OpenComponent<global::MudBlazor.MudTextField<T>>(seq);
            __builder.AddComponentParameter(__seq0, "Label", __arg0);
            __builder.AddComponentParameter(__seq1, "Placeholder", __arg1);
            __builder.AddComponentParameter(__seq2, "Variant", __arg2);
            __builder.AddComponentParameter(__seq3, "Margin", __arg3);
            // Required is the only parameter this helper has that the message helper lacks; the
            // message helper has Lines instead.
            __builder.AddComponentParameter(__seq4, "Required", __arg4);
            // Value and ValueChanged must share the same T, so a bound field and its setter cannot
            // disagree on type.
            __builder.AddComponentParameter(__seq5, "Value", __arg5);
            __builder.AddComponentParameter(__seq6, "ValueChanged", __arg6);
            // Closes the component opened above, leaving the caller's builder at the same depth as
            // before the call.
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identity helper for the Variant of the "DIRECT_CLIENT" organization select.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_58(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Margin of the "DIRECT_CLIENT" organization select.
        /// </summary>
        public static global::MudBlazor.Margin CreateMargin_59(global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client contact select's Variant.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_63(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns its Margin unchanged. It is used by the client contact select and by both text
        /// fields.
        /// </summary>
        public static global::MudBlazor.Margin CreateMargin_64(global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant select's Variant.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_72(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant select's Margin.
        /// </summary>
        public static global::MudBlazor.Margin CreateMargin_73(global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group chips' Variant. The Filled or Outlined choice is
        /// made at the call site.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_83(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Variant of the "CLIENT_GENERAL" organization select.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_86(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Margin of the "CLIENT_GENERAL" organization select.
        /// </summary>
        public static global::MudBlazor.Margin CreateMargin_87(global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Variant of client chips in the mixed picker.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_93(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Variant of staff chips in the mixed picker.
        /// </summary>
        public static global::MudBlazor.Variant CreateVariant_97(global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Counterpart of CreateMudTextField_2 for the message field. It takes an int for Lines in
        /// place of the Required flag and sets seven parameters in the order Label, Placeholder,
        /// Lines, Variant, Margin, Value, ValueChanged.
        /// </summary>
        public static void CreateMudTextField_3<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Int32 __arg2, int __seq3, global::MudBlazor.Variant __arg3, int __seq4, global::MudBlazor.Margin __arg4, int __seq5, T __arg5, int __seq6, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg6)
        {
            __builder.OpenComponent<global::MudBlazor.MudTextField<T>>(seq);
            __builder.AddComponentParameter(__seq0, "Label", __arg0);
            __builder.AddComponentParameter(__seq1, "Placeholder", __arg1);
            // Lines receives 2 from the message field, giving a two-line input.
            __builder.AddComponentParameter(__seq2, "Lines", __arg2);
            __builder.AddComponentParameter(__seq3, "Variant", __arg3);
            __builder.AddComponentParameter(__seq4, "Margin", __arg4);
            // As in the title helper, Value and ValueChanged fix a single T between them.
            __builder.AddComponentParameter(__seq5, "Value", __arg5);
            __builder.AddComponentParameter(__seq6, "ValueChanged", __arg6);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identity helper for the type buttons' Size.
        /// </summary>
        public static global::MudBlazor.Size CreateSize_38(global::MudBlazor.Size __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper that passes each button's SVG string to StartIcon, including the string
        /// already modified by Replace on the consultant button.
        /// </summary>
        public static global::System.String CreateString_39(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the type buttons' Color.
        /// </summary>
        public static global::MudBlazor.Color CreateColor_37(global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// The receiver argument is accepted but never used; only the callback is returned. It is
        /// used for the five type buttons' OnClick.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_40<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff alert's Severity.
        /// </summary>
        public static global::MudBlazor.Severity CreateSeverity_41(global::MudBlazor.Severity __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff alert's Dense flag.
        /// </summary>
        public static global::System.Boolean CreateBool_42(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff alert's Class.
        /// </summary>
        public static global::System.String CreateString_43(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff alert's Style.
        /// </summary>
        public static global::System.String CreateString_44(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// __TComponent is never read. T comes from __arg0, which yields Guid? for the Value of the
        /// staff, both organization, consultant and client contact selects.
        /// </summary>
        public static T CreateT_45<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the ValueChanged callback unchanged. It is shared by the staff, both
        /// organization and consultant selects, each passing an EventCallback&lt;Guid?&gt;.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_46<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff select's Label.
        /// </summary>
        public static global::System.String CreateString_47(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the staff select's Required flag.
        /// </summary>
        public static global::System.Boolean CreateBool_50(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the null placeholder value for the staff select and the "DIRECT_CLIENT"
        /// organization select.
        /// </summary>
        public static T CreateT_51<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each real option value for the staff list and the "DIRECT_CLIENT" organization
        /// list.
        /// </summary>
        public static T CreateT_52<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client alert's Severity.
        /// </summary>
        public static global::MudBlazor.Severity CreateSeverity_53(global::MudBlazor.Severity __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client alert's Dense flag.
        /// </summary>
        public static global::System.Boolean CreateBool_54(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client alert's Class.
        /// </summary>
        public static global::System.String CreateString_55(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client alert's Style.
        /// </summary>
        public static global::System.String CreateString_56(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the "DIRECT_CLIENT" organization select's Label.
        /// </summary>
        public static global::System.String CreateString_57(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the "DIRECT_CLIENT" organization select's Required flag.
        /// </summary>
        public static global::System.Boolean CreateBool_60(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the null "all representatives" option value for the client contact select.
        /// </summary>
        public static T CreateT_65<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the OnClientUserIdChanged callback unchanged; the receiver is ignored.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_61<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the client contact select's Label.
        /// </summary>
        public static global::System.String CreateString_62(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each client user's wrapped UserId as an option value.
        /// </summary>
        public static T CreateT_66<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant alert's Severity.
        /// </summary>
        public static global::MudBlazor.Severity CreateSeverity_67(global::MudBlazor.Severity __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant alert's Dense flag.
        /// </summary>
        public static global::System.Boolean CreateBool_68(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant alert's Class.
        /// </summary>
        public static global::System.String CreateString_69(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant alert's Style.
        /// </summary>
        public static global::System.String CreateString_70(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant select's Label.
        /// </summary>
        public static global::System.String CreateString_71(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the consultant select's Required flag.
        /// </summary>
        public static global::System.Boolean CreateBool_74(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the consultant select's null placeholder value.
        /// </summary>
        public static T CreateT_75<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each consultant's wrapped UserId as an option value.
        /// </summary>
        public static T CreateT_76<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group alert's Severity.
        /// </summary>
        public static global::MudBlazor.Severity CreateSeverity_77(global::MudBlazor.Severity __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group alert's Dense flag.
        /// </summary>
        public static global::System.Boolean CreateBool_78(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group alert's Class.
        /// </summary>
        public static global::System.String CreateString_79(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group alert's Style.
        /// </summary>
        public static global::System.String CreateString_80(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the practice group chips' Size.
        /// </summary>
        public static global::MudBlazor.Size CreateSize_81(global::MudBlazor.Size __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Passes through the Primary or Default color chosen per chip.
        /// </summary>
        public static global::MudBlazor.Color CreateColor_82(global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the practice group chip's toggle callback; the receiver is ignored.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_84<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the "CLIENT_GENERAL" organization select's Label.
        /// </summary>
        public static global::System.String CreateString_85(global::System.String __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the "CLIENT_GENERAL" organization select's Required flag.
        /// </summary>
        public static global::System.Boolean CreateBool_88(global::System.Boolean __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the "CLIENT_GENERAL" organization select's null placeholder value.
        /// </summary>
        public static T CreateT_89<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each organization's Item1 id as an option value in the "CLIENT_GENERAL" select.
        /// </summary>
        public static T CreateT_90<T>(global::GARRORA.Components.Pages.CA.CaChat __TComponent, T __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Size of client chips in the mixed picker.
        /// </summary>
        public static global::MudBlazor.Size CreateSize_91(global::MudBlazor.Size __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Passes through the Success or Default color chosen per client chip.
        /// </summary>
        public static global::MudBlazor.Color CreateColor_92(global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each client chip's toggle callback; the receiver is ignored.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_94<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Identity helper for the Size of staff chips in the mixed picker.
        /// </summary>
        public static global::MudBlazor.Size CreateSize_95(global::MudBlazor.Size __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Passes through the Primary or Default color chosen per staff chip.
        /// </summary>
        public static global::MudBlazor.Color CreateColor_96(global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns each staff chip's toggle callback in the mixed picker.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_98<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
        /// <summary>
        /// Returns the setter callback for both text fields unchanged; T is string at both call
        /// sites, so it matches the T inferred by the text field helpers.
        /// </summary>
        public static global::Microsoft.AspNetCore.Components.EventCallback<T> CreateEventCallback_99<T>(global::System.Object receiver, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg0)
        {
            return __arg0;
        }
    }
}
