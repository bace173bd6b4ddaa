/*
 * Turns the four space-separated tables below into calls on a MergeConfigBuilder. Create reads
 * Scales into a lookup from name to raw tokens. It then feeds Themes, Groups and Conflicts through
 * Lines, which splits each non-blank line into tokens, and through Defs, which maps tokens to Def
 * values and inlines the shared scales from that lookup. Themes go to the builder before groups,
 * and conflicts come last, followed by two direct builder calls. Every call to Create parses the
 * tables again and returns a new, filled builder.
 */
using static JalleDor.Tailwind.Merge.MergeValidators;

namespace JalleDor.Tailwind.Merge;

/// <summary>
/// The default class groups, conflicts and theme scales the merger starts from (tailwind-merge's
/// default config), written as compact tables: each group line is <c>id prefix: values</c>, where
/// a prefix of <c>-</c> means the values are whole class names, <c>""</c> the prefix alone,
/// <c>$key</c> a theme scale, <c>%Name</c> a validator and <c>&amp;name</c> a shared scale below.
/// </summary>
internal static class DefaultMergeConfig
{
    /// <summary>
    /// Resolves the name after a % token in any table to a MergeValidators method. Lookup is
    /// ordinal and case-sensitive. Defs uses the indexer, so a misspelled %Name throws
    /// KeyNotFoundException when Create runs rather than being skipped. A new validator must be
    /// added here before a table can name it.
    /// </summary>
    private static readonly Dictionary<string, Func<string, bool>> s_validators = new(StringComparer.Ordinal)
    {
        ["IsFraction"] = IsFraction, ["IsNumber"] = IsNumber, ["IsInteger"] = IsInteger, ["IsPercent"] = IsPercent,
        ["IsTshirtSize"] = IsTshirtSize, ["IsAny"] = IsAny, ["IsAnyNonArbitrary"] = IsAnyNonArbitrary,
        ["IsArbitraryValue"] = IsArbitraryValue, ["IsArbitraryVariable"] = IsArbitraryVariable,
        ["IsArbitrarySize"] = IsArbitrarySize, ["IsArbitraryLength"] = IsArbitraryLength, ["IsArbitraryNumber"] = IsArbitraryNumber,
        ["IsArbitraryWeight"] = IsArbitraryWeight, ["IsArbitraryFamilyName"] = IsArbitraryFamilyName,
        ["IsArbitraryPosition"] = IsArbitraryPosition, ["IsArbitraryImage"] = IsArbitraryImage, ["IsArbitraryShadow"] = IsArbitraryShadow,
        ["IsArbitraryVariableLength"] = IsArbitraryVariableLength, ["IsArbitraryVariableFamilyName"] = IsArbitraryVariableFamilyName,
        ["IsArbitraryVariablePosition"] = IsArbitraryVariablePosition, ["IsArbitraryVariableSize"] = IsArbitraryVariableSize,
        ["IsArbitraryVariableImage"] = IsArbitraryVariableImage, ["IsArbitraryVariableShadow"] = IsArbitraryVariableShadow,
        ["IsArbitraryVariableWeight"] = IsArbitraryVariableWeight, ["IsNamedContainerQuery"] = IsNamedContainerQuery,
    };

    /// <summary>
    /// Shared value lists that other lines reference as &amp;name. Each line is a name followed by
    /// raw tokens, and these stay unexpanded until Defs inlines them, so a scale may also refer to
    /// one defined later. For example, margin auto &amp;spacing becomes auto, IsArbitraryVariable,
    /// IsArbitraryValue, then the spacing theme. A scale must never reach itself through &amp;
    /// references, or expansion would recurse without end. In this verbatim string, four quote
    /// characters produce the two-quote token that stands for the bare prefix.
    /// </summary>
    private const string Scales = @"
arb %IsArbitraryVariable %IsArbitraryValue
spacing &arb $spacing
inset %IsFraction full auto &spacing
margin auto &spacing
sizing %IsFraction auto full dvw dvh lvw lvh svw svh min max fit &spacing
color $color &arb
radius """" none full $radius &arb
bw """" %IsNumber %IsArbitraryVariableLength %IsArbitraryLength
number %IsNumber &arb
position center top bottom left right top-left left-top top-right right-top bottom-right right-bottom bottom-left left-bottom %IsArbitraryVariablePosition %IsArbitraryPosition
blur """" none $blur &arb
line-style solid dashed dotted double
grid-line %IsInteger full &arb
";

    /// <summary>
    /// Theme scales, one per line: the key that $ tokens elsewhere name, then its values. Defs
    /// parses the values like any group list, so spacing holds the literal px plus the IsNumber
    /// validator.
    /// </summary>
    private const string Themes = @"
animate spin ping pulse bounce
aspect video
blur %IsTshirtSize
breakpoint %IsTshirtSize
color %IsAny
container %IsTshirtSize
drop-shadow %IsTshirtSize
ease in out in-out
font %IsAnyNonArbitrary
font-weight thin extralight light normal medium semibold bold extrabold black
inset-shadow %IsTshirtSize
leading none tight snug normal relaxed loose
perspective dramatic near normal midrange distant none
radius %IsTshirtSize
shadow %IsTshirtSize
spacing px %IsNumber
text %IsTshirtSize
text-shadow %IsTshirtSize
tracking tighter tight normal wide wider widest
";

    /// <summary>
    /// Each line is a group id, then a prefix ending in a colon, then values. The line p p:
    /// &amp;spacing makes group p from one Def.Object keyed by p, holding IsArbitraryVariable,
    /// IsArbitraryValue and the spacing theme. A two-quote token adds the prefix by itself, so
    /// grow: with that token lets bare grow match. Ids such as col-start-end, row-start-end,
    /// bg-repeat and bg-image span several lines with different prefixes, and each line makes its
    /// own Group call.
    /// </summary>
    private const string Groups = @"
aspect aspect: auto square %IsFraction &arb $aspect
container -: container
columns columns: %IsNumber &arb $container
box -: box-border box-content
display -: block inline-block inline flex inline-flex table inline-table table-caption table-cell table-column table-column-group table-footer-group table-header-group table-row-group table-row flow-root grid inline-grid contents list-item hidden
sr -: sr-only not-sr-only
float float: right left none start end
clear clear: left right both none start end
isolation -: isolate isolation-auto
object-fit object: contain cover fill none scale-down
object-position object: &position
overflow overflow: auto hidden clip visible scroll
overflow-x overflow-x: auto hidden clip visible scroll
overflow-y overflow-y: auto hidden clip visible scroll
overscroll overscroll: auto contain none
overscroll-x overscroll-x: auto contain none
overscroll-y overscroll-y: auto contain none
position -: static fixed absolute relative sticky
inset inset: &inset
inset-x inset-x: &inset
inset-y inset-y: &inset
start start: &inset
end end: &inset
top top: &inset
right right: &inset
bottom bottom: &inset
left left: &inset
visibility -: visible invisible collapse
z z: %IsInteger auto &arb
basis basis: %IsFraction full auto $container &spacing
flex-direction flex: row row-reverse col col-reverse
flex-wrap flex: nowrap wrap wrap-reverse
flex flex: %IsNumber %IsFraction auto initial none &arb
grow grow: """" %IsNumber &arb
shrink shrink: """" %IsNumber &arb
order order: %IsInteger first last none &arb
grid-cols grid-cols: %IsInteger none subgrid &arb
col-start-end col: auto &arb
col-start-end col-span: %IsInteger full &arb
col-start col-start: &grid-line auto
col-end col-end: &grid-line auto
grid-rows grid-rows: %IsInteger none subgrid &arb
row-start-end row: auto &arb
row-start-end row-span: %IsInteger full &arb
row-start row-start: &grid-line auto
row-end row-end: &grid-line auto
grid-flow grid-flow: row col dense row-dense col-dense
auto-cols auto-cols: auto min max fr &arb
auto-rows auto-rows: auto min max fr &arb
gap gap: &spacing
gap-x gap-x: &spacing
gap-y gap-y: &spacing
justify-content justify: normal start end center between around evenly stretch baseline center-safe end-safe
justify-items justify-items: start end center stretch center-safe end-safe normal
justify-self justify-self: auto start end center stretch center-safe end-safe
align-content content: normal start end center between around evenly stretch baseline center-safe end-safe
align-items items: start end center stretch center-safe end-safe baseline baseline-last
align-self self: auto start end center stretch center-safe end-safe baseline baseline-last
place-content place-content: start end center between around evenly stretch baseline center-safe end-safe
place-items place-items: start end center stretch center-safe end-safe baseline
place-self place-self: auto start end center stretch center-safe end-safe
p p: &spacing
px px: &spacing
py py: &spacing
ps ps: &spacing
pe pe: &spacing
pt pt: &spacing
pr pr: &spacing
pb pb: &spacing
pl pl: &spacing
m m: &margin
mx mx: &margin
my my: &margin
ms ms: &margin
me me: &margin
mt mt: &margin
mr mr: &margin
mb mb: &margin
ml ml: &margin
space-x space-x: &spacing
space-x-reverse -: space-x-reverse
space-y space-y: &spacing
space-y-reverse -: space-y-reverse
size size: &sizing
w w: $container screen &sizing
min-w min-w: $container screen none &sizing
max-w max-w: $container screen none prose &sizing
h h: screen lh &sizing
min-h min-h: screen lh none &sizing
max-h max-h: screen lh &sizing
font-size text: base $text %IsArbitraryVariableLength %IsArbitraryLength
font-smoothing -: antialiased subpixel-antialiased
font-style -: italic not-italic
font-weight font: $font-weight %IsArbitraryVariableWeight %IsArbitraryWeight
font-stretch font-stretch: ultra-condensed extra-condensed condensed semi-condensed normal semi-expanded expanded extra-expanded ultra-expanded %IsPercent &arb
font-family font: %IsArbitraryVariableFamilyName %IsArbitraryValue $font
fvn-normal -: normal-nums
fvn-ordinal -: ordinal
fvn-slashed-zero -: slashed-zero
fvn-figure -: lining-nums oldstyle-nums
fvn-spacing -: proportional-nums tabular-nums
fvn-fraction -: diagonal-fractions stacked-fractions
tracking tracking: $tracking &arb
line-clamp line-clamp: %IsNumber none %IsArbitraryVariable %IsArbitraryNumber
leading leading: $leading &spacing
list-image list-image: none &arb
list-style-position list: inside outside
list-style-type list: disc decimal none &arb
text-alignment text: left center right justify start end
placeholder-color placeholder: &color
text-color text: &color
text-decoration -: underline overline line-through no-underline
text-decoration-style decoration: &line-style wavy
text-decoration-thickness decoration: %IsNumber from-font auto %IsArbitraryVariable %IsArbitraryLength
text-decoration-color decoration: &color
underline-offset underline-offset: %IsNumber auto &arb
text-transform -: uppercase lowercase capitalize normal-case
text-overflow -: truncate text-ellipsis text-clip
text-wrap text: wrap nowrap balance pretty
indent indent: &spacing
vertical-align align: baseline top middle bottom text-top text-bottom sub super &arb
whitespace whitespace: normal nowrap pre pre-line pre-wrap break-spaces
break break: normal words all keep
wrap wrap: break-word anywhere normal
hyphens hyphens: none manual auto
content content: none &arb
bg-attachment bg: fixed local scroll
bg-clip bg-clip: border padding content text
bg-origin bg-origin: border padding content
bg-position bg: &position
bg-repeat bg: no-repeat
bg-repeat bg-repeat: """" x y space round
bg-size bg: auto cover contain %IsArbitraryVariableSize %IsArbitrarySize
bg-image bg: none %IsArbitraryVariableImage %IsArbitraryImage
bg-image bg-linear: to-t to-tr to-r to-br to-b to-bl to-l to-tl %IsInteger &arb
bg-image bg-radial: """" &arb
bg-image bg-conic: %IsInteger &arb
bg-color bg: &color
gradient-from-pos from: %IsPercent %IsArbitraryVariableLength %IsArbitraryLength
gradient-via-pos via: %IsPercent %IsArbitraryVariableLength %IsArbitraryLength
gradient-to-pos to: %IsPercent %IsArbitraryVariableLength %IsArbitraryLength
gradient-from from: &color
gradient-via via: &color
gradient-to to: &color
rounded rounded: &radius
rounded-s rounded-s: &radius
rounded-e rounded-e: &radius
rounded-t rounded-t: &radius
rounded-r rounded-r: &radius
rounded-b rounded-b: &radius
rounded-l rounded-l: &radius
rounded-ss rounded-ss: &radius
rounded-se rounded-se: &radius
rounded-ee rounded-ee: &radius
rounded-es rounded-es: &radius
rounded-tl rounded-tl: &radius
rounded-tr rounded-tr: &radius
rounded-br rounded-br: &radius
rounded-bl rounded-bl: &radius
border-w border: &bw
border-w-x border-x: &bw
border-w-y border-y: &bw
border-w-s border-s: &bw
border-w-e border-e: &bw
border-w-t border-t: &bw
border-w-r border-r: &bw
border-w-b border-b: &bw
border-w-l border-l: &bw
divide-x divide-x: &bw
divide-x-reverse -: divide-x-reverse
divide-y divide-y: &bw
divide-y-reverse -: divide-y-reverse
border-style border: &line-style hidden none
divide-style divide: &line-style hidden none
border-color border: &color
border-color-x border-x: &color
border-color-y border-y: &color
border-color-s border-s: &color
border-color-e border-e: &color
border-color-t border-t: &color
border-color-r border-r: &color
border-color-b border-b: &color
border-color-l border-l: &color
divide-color divide: &color
outline-style outline: &line-style none hidden
outline-offset outline-offset: %IsNumber &arb
outline-w outline: """" %IsNumber %IsArbitraryVariableLength %IsArbitraryLength
outline-color outline: &color
shadow shadow: """" none $shadow %IsArbitraryVariableShadow %IsArbitraryShadow
shadow-color shadow: &color
inset-shadow inset-shadow: none $inset-shadow %IsArbitraryVariableShadow %IsArbitraryShadow
inset-shadow-color inset-shadow: &color
ring-w ring: &bw
ring-w-inset -: ring-inset
ring-color ring: &color
ring-offset-w ring-offset: %IsNumber %IsArbitraryLength
ring-offset-color ring-offset: &color
inset-ring-w inset-ring: &bw
inset-ring-color inset-ring: &color
text-shadow text-shadow: none $text-shadow %IsArbitraryVariableShadow %IsArbitraryShadow
text-shadow-color text-shadow: &color
opacity opacity: %IsNumber &arb
mix-blend mix-blend: normal multiply screen overlay darken lighten color-dodge color-burn hard-light soft-light difference exclusion hue saturation color luminosity plus-darker plus-lighter
bg-blend bg-blend: normal multiply screen overlay darken lighten color-dodge color-burn hard-light soft-light difference exclusion hue saturation color luminosity
filter filter: """" none &arb
blur blur: &blur
brightness brightness: %IsNumber &arb
contrast contrast: %IsNumber &arb
drop-shadow drop-shadow: """" none $drop-shadow %IsArbitraryVariableShadow %IsArbitraryShadow
drop-shadow-color drop-shadow: &color
grayscale grayscale: """" %IsNumber &arb
hue-rotate hue-rotate: %IsNumber &arb
invert invert: """" %IsNumber &arb
saturate saturate: %IsNumber &arb
sepia sepia: """" %IsNumber &arb
backdrop-filter backdrop-filter: """" none &arb
backdrop-blur backdrop-blur: &blur
backdrop-brightness backdrop-brightness: %IsNumber &arb
backdrop-contrast backdrop-contrast: %IsNumber &arb
backdrop-grayscale backdrop-grayscale: """" %IsNumber &arb
backdrop-hue-rotate backdrop-hue-rotate: %IsNumber &arb
backdrop-invert backdrop-invert: """" %IsNumber &arb
backdrop-opacity backdrop-opacity: %IsNumber &arb
backdrop-saturate backdrop-saturate: %IsNumber &arb
backdrop-sepia backdrop-sepia: """" %IsNumber &arb
border-collapse border: collapse separate
border-spacing border-spacing: &spacing
border-spacing-x border-spacing-x: &spacing
border-spacing-y border-spacing-y: &spacing
table-layout table: auto fixed
caption caption: top bottom
transition transition: """" all colors opacity shadow transform none &arb
transition-behavior transition: normal discrete
duration duration: %IsNumber initial &arb
ease ease: linear initial $ease &arb
delay delay: %IsNumber &arb
animate animate: none $animate &arb
backface backface: hidden visible
perspective perspective: $perspective &arb
perspective-origin perspective-origin: &position
rotate rotate: none %IsNumber &arb
rotate-x rotate-x: none %IsNumber &arb
rotate-y rotate-y: none %IsNumber &arb
rotate-z rotate-z: none %IsNumber &arb
scale scale: none %IsNumber &arb
scale-x scale-x: none %IsNumber &arb
scale-y scale-y: none %IsNumber &arb
scale-z scale-z: none %IsNumber &arb
scale-3d -: scale-3d
skew skew: %IsNumber &arb
skew-x skew-x: %IsNumber &arb
skew-y skew-y: %IsNumber &arb
transform transform: &arb """" none gpu cpu
transform-origin origin: &position
transform-style transform: 3d flat
translate translate: %IsFraction full &spacing
translate-x translate-x: %IsFraction full &spacing
translate-y translate-y: %IsFraction full &spacing
translate-z translate-z: %IsFraction full &spacing
translate-none -: translate-none
accent accent: &color
appearance appearance: none auto
caret-color caret: &color
color-scheme scheme: normal dark light light-dark only-dark only-light
cursor cursor: auto default pointer wait text move help not-allowed none context-menu progress cell crosshair vertical-text alias copy no-drop grab grabbing all-scroll col-resize row-resize n-resize e-resize s-resize w-resize ne-resize nw-resize se-resize sw-resize ew-resize ns-resize nesw-resize nwse-resize zoom-in zoom-out &arb
field-sizing field-sizing: fixed content
pointer-events pointer-events: auto none
resize resize: none """" y x
scroll-behavior scroll: auto smooth
select select: none text all auto
will-change will-change: auto scroll contents transform &arb
fill fill: none &color
stroke-w stroke: %IsNumber %IsArbitraryVariableLength %IsArbitraryLength %IsArbitraryNumber
stroke stroke: none &color
forced-color-adjust forced-color-adjust: auto none
break-after break-after: auto avoid all avoid-page page left right column
break-before break-before: auto avoid all avoid-page page left right column
break-inside break-inside: auto avoid avoid-page avoid-column
box-decoration box-decoration: slice clone
tab-size tab: %IsNumber &arb
transform-box transform: content border fill stroke view
translate-3d -: translate-3d
zoom zoom: %IsNumber &arb
mask-composite mask: add subtract intersect exclude
mask-mode mask: alpha luminance match
mask-type mask-type: alpha luminance
mask-image mask: none &arb
scroll-m scroll-m: &spacing
scroll-mx scroll-mx: &spacing
scroll-my scroll-my: &spacing
scroll-ms scroll-ms: &spacing
scroll-me scroll-me: &spacing
scroll-mt scroll-mt: &spacing
scroll-mr scroll-mr: &spacing
scroll-mb scroll-mb: &spacing
scroll-ml scroll-ml: &spacing
scroll-p scroll-p: &spacing
scroll-px scroll-px: &spacing
scroll-py scroll-py: &spacing
scroll-ps scroll-ps: &spacing
scroll-pe scroll-pe: &spacing
scroll-pt scroll-pt: &spacing
scroll-pr scroll-pr: &spacing
scroll-pb scroll-pb: &spacing
scroll-pl scroll-pl: &spacing
snap-align snap: start end center align-none
snap-stop snap: normal always
snap-type snap: none x y both
snap-strictness snap: mandatory proximity
touch touch: auto none manipulation
touch-x touch-pan: x left right
touch-y touch-pan: y up down
touch-pz -: touch-pinch-zoom
";

    /// <summary>
    /// Each line is a group id followed by the ids passed with it to Conflict. Broad groups list
    /// their narrower ones (p lists px through pl), and axis groups list their sides (px lists pr
    /// and pl). The fvn lines run both ways: fvn-normal lists each other fvn group, and each of
    /// those lists fvn-normal back.
    /// </summary>
    private const string Conflicts = @"
overflow overflow-x overflow-y
overscroll overscroll-x overscroll-y
inset inset-x inset-y start end top right bottom left
inset-x right left
inset-y top bottom
flex basis grow shrink
gap gap-x gap-y
p px py ps pe pt pr pb pl
px pr pl
py pt pb
m mx my ms me mt mr mb ml
mx mr ml
my mt mb
size w h
font-size leading
fvn-normal fvn-ordinal fvn-slashed-zero fvn-figure fvn-spacing fvn-fraction
fvn-ordinal fvn-normal
fvn-slashed-zero fvn-normal
fvn-figure fvn-normal
fvn-spacing fvn-normal
fvn-fraction fvn-normal
line-clamp display overflow
rounded rounded-s rounded-e rounded-t rounded-r rounded-b rounded-l rounded-ss rounded-se rounded-ee rounded-es rounded-tl rounded-tr rounded-br rounded-bl
rounded-s rounded-ss rounded-es
rounded-e rounded-se rounded-ee
rounded-t rounded-tl rounded-tr
rounded-r rounded-tr rounded-br
rounded-b rounded-br rounded-bl
rounded-l rounded-tl rounded-bl
border-spacing border-spacing-x border-spacing-y
border-w border-w-x border-w-y border-w-s border-w-e border-w-t border-w-r border-w-b border-w-l
border-w-x border-w-r border-w-l
border-w-y border-w-t border-w-b
border-color border-color-x border-color-y border-color-s border-color-e border-color-t border-color-r border-color-b border-color-l
border-color-x border-color-r border-color-l
border-color-y border-color-t border-color-b
translate translate-x translate-y translate-none
translate-none translate translate-x translate-y translate-z
scroll-m scroll-mx scroll-my scroll-ms scroll-me scroll-mt scroll-mr scroll-mb scroll-ml
scroll-p scroll-px scroll-py scroll-ps scroll-pe scroll-pt scroll-pr scroll-pb scroll-pl
scroll-mx scroll-mr scroll-ml
scroll-my scroll-mt scroll-mb
scroll-px scroll-pr scroll-pl
scroll-py scroll-pt scroll-pb
touch touch-x touch-y touch-pz
touch-x touch
touch-y touch
touch-pz touch
";

    public static MergeConfigBuilder Create()
    {
        var b = new MergeConfigBuilder();
        // Scales is parsed first because Defs needs the complete lookup while reading Themes and
        // Groups. The later tables only read the lookup.
        var scales = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // A repeated scale name would replace the earlier line. The stored value is line[1..],
        // still as raw tokens.
        foreach (string[] line in Lines(Scales))
            scales[line[0]] = line[1..];

        // Theme lines have no prefix column, so every token after the key is a value.
        foreach (string[] line in Lines(Themes))
            b.Theme(line[0], Defs(line[1..], scales));

        foreach (string[] line in Lines(Groups))
        {
            // TrimEnd removes the trailing colon, so -: becomes - and bg-linear: becomes
            // bg-linear. A group line with fewer than two tokens would throw
            // IndexOutOfRangeException here.
            string prefix = line[1].TrimEnd(':');
            Def[] values = Defs(line[2..], scales);
            // A - prefix keeps the values as whole class names, such as block or hidden for
            // display. Any other prefix wraps them in a single-entry Def.Object under that prefix.
            b.Group(line[0], prefix == "-" ? values : new[] { Def.Object(new[] { (prefix, values) }) });
        }

        // Runs after every group line has been passed to the builder. It hands the first id and
        // the remaining ids of each line to Conflict.
        foreach (string[] line in Lines(Conflicts))
            b.Conflict(line[0], line[1..]);
        // font-size and leading already form a plain line in Conflicts. This call also registers
        // the same pair through ModifierConflict.
        b.ModifierConflict("font-size", "leading");
        b.OrderSensitive("*", "**", "after", "backdrop", "before", "details-content", "file", "first-letter", "first-line", "marker", "placeholder", "selection");
        return b;
    }

    /// <summary>
    /// Yields one token array per non-blank line, lazily. Trim strips surrounding whitespace,
    /// including a carriage return left by Split('\n') on CRLF text. This also skips the empty
    /// first and last lines that each verbatim table opens and closes with.
    /// </summary>
    private static IEnumerable<string[]> Lines(string table)
    {
        foreach (string line in table.Split('\n'))
        {
            string trimmed = line.Trim();
            // RemoveEmptyEntries keeps runs of spaces from producing empty tokens, which also
            // keeps token[0] in Defs in range.
            if (trimmed.Length > 0)
                yield return trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Maps tokens to Defs in written order, with each &amp;name replaced in place by that scale's
    /// own tokens. For example, inset's %IsFraction full auto &amp;spacing becomes six Defs:
    /// IsFraction, full, auto, IsArbitraryVariable, IsArbitraryValue and Theme("spacing").
    /// </summary>
    private static Def[] Defs(string[] tokens, Dictionary<string, string[]> scales)
    {
        var defs = new List<Def>();
        // Recursive, so a scale that itself holds & tokens expands fully. sizing contains
        // &spacing, which in turn contains &arb.
        void Add(string token)
        {
            // The exact two-quote token is tested first and becomes Def(""), the prefix alone. Any
            // other token is chosen by its first character, and an unknown & or % name throws
            // KeyNotFoundException.
            if (token == "\"\"") defs.Add(new Def(""));
            else if (token[0] == '$') defs.Add(Def.Theme(token.Substring(1)));
            else if (token[0] == '%') defs.Add(new Def(s_validators[token.Substring(1)]));
            else if (token[0] == '&') foreach (string t in scales[token.Substring(1)]) Add(t);
            else defs.Add(new Def(token));
        }
        // Nothing is deduplicated: a value that appears both directly and through a scale is added
        // twice.
        foreach (string token in tokens) Add(token);
        return defs.ToArray();
    }
}
