#!/usr/bin/env python3
"""Builds src/Unicode/UnicodeTables.bin and src/Unicode/UnicodeEnums.g.cs from the Unicode
Character Database files of Debian's unicode-data package (/usr/share/unicode, Unicode 15.0).

Run from the part folder: python3 tools/GenerateUnicodeTables.py [ucd-dir]

The .bin file is zlib-compressed. It holds one table per property, in the order of TABLES: an
int32 run count, then one uint32 per run, (first code point << 8) | value, sorted by code point.
"""
import os, re, sys, struct, zlib

UCD = sys.argv[1] if len(sys.argv) > 1 else '/usr/share/unicode'
HERE = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(HERE, '..', 'src', 'Unicode')
N = 0x110000

def camel(name):
    return ''.join(p[:1].upper() + p[1:] for p in name.split('_'))

def aliases(prop):
    """short -> long names from PropertyValueAliases.txt, in file order."""
    out = []
    for line in open(os.path.join(UCD, 'PropertyValueAliases.txt'), encoding='utf-8'):
        line = line.split('#')[0].strip()
        if not line:
            continue
        f = [x.strip() for x in line.split(';')]
        if f[0] == prop:
            out.append((f[1], f[2]) if prop != 'sc' else (f[2], f[1]))
    return out

def parse(path, table, index, field=1):
    """Fills table from a UCD file: @missing lines first, then the listed ranges."""
    lines = open(os.path.join(UCD, path), encoding='utf-8').read().splitlines()
    for line in lines:
        m = re.match(r'#\s*@missing:\s*([0-9A-F]+)\.\.([0-9A-F]+)\s*;\s*(\S+)', line)
        if m and m.group(3) in index:
            table[int(m.group(1), 16):int(m.group(2), 16) + 1] = [index[m.group(3)]] * (int(m.group(2), 16) - int(m.group(1), 16) + 1)
    for line in lines:
        line = line.split('#')[0].strip()
        if not line:
            continue
        f = [x.strip() for x in line.split(';')]
        v = f[field]
        if v not in index:
            continue
        r = f[0].split('..')
        a = int(r[0], 16); b = int(r[-1], 16)
        for cp in range(a, b + 1):
            table[cp] = index[v]

# ---- value lists (the enum order) ----
scripts = [('Unknown', 'Zzzz'), ('Common', 'Zyyy'), ('Inherited', 'Zinh')]
scripts += sorted((l, s) for l, s in aliases('sc') if s not in ('Zzzz', 'Zyyy', 'Zinh'))
used_scripts = set()
for line in open(os.path.join(UCD, 'Scripts.txt'), encoding='utf-8'):
    line = line.split('#')[0].strip()
    if line:
        used_scripts.add(line.split(';')[1].strip())
scripts = [s for s in scripts if s[0] in used_scripts or s[0] in ('Unknown', 'Common', 'Inherited')]
lb = aliases('lb')
ea = [('N', 'Neutral'), ('A', 'Ambiguous'), ('H', 'Halfwidth'), ('Na', 'Narrow'), ('W', 'Wide'), ('F', 'Fullwidth')]
bc = aliases('bc')
jt = [('U', 'Non_Joining'), ('C', 'Join_Causing'), ('D', 'Dual_Joining'), ('L', 'Left_Joining'), ('R', 'Right_Joining'), ('T', 'Transparent')]
jg = [('No_Joining_Group', 'None'), ('Alaph', 'Alaph'), ('Dalath_Rish', 'DalathRish')]
wb = [('XX', 'Other')] + [a for a in aliases('WB') if a[0] != 'XX'] + [('ExtPict', 'Extended_Pictographic')]

def by_long(values):
    d = {}
    for i, (s, l) in enumerate(values):
        d[s] = i; d[l] = i
    return d

tables = []
def add(name, path, values, default=0, field=1, extra=None):
    t = [default] * N
    parse(path, t, by_long(values), field)
    if extra:
        extra(t)
    tables.append((name, t))

add('Script', 'Scripts.txt', [(l, s) for l, s in scripts])
ccc = [0] * N
for line in open(os.path.join(UCD, 'UnicodeData.txt'), encoding='utf-8'):
    f = line.split(';')
    ccc[int(f[0], 16)] = int(f[3])
tables.append(('CombiningClass', ccc))
add('EastAsianWidth', 'EastAsianWidth.txt', ea)
add('LineBreak', 'LineBreak.txt', lb, default=[s for s, _ in lb].index('XX'))
add('BidiClass', 'extracted/DerivedBidiClass.txt', bc)
add('JoiningType', 'extracted/DerivedJoiningType.txt', jt)
add('JoiningGroup', 'extracted/DerivedJoiningGroup.txt', jg)
di = [0] * N
parse('DerivedCoreProperties.txt', di, {'Default_Ignorable_Code_Point': 1})
tables.append(('DefaultIgnorable', di))
def ext_pict(t):
    x = [0] * N
    parse('emoji/emoji-data.txt', x, {'Extended_Pictographic': 1})
    for cp in range(N):
        if x[cp] and t[cp] == 0:
            t[cp] = len(wb) - 1
add('WordBreak', 'auxiliary/WordBreakProperty.txt', wb, extra=ext_pict)
mirror = []
for line in open(os.path.join(UCD, 'BidiMirroring.txt'), encoding='utf-8'):
    line = line.split('#')[0].strip()
    if line:
        f = [x.strip() for x in line.split(';')]
        mirror.append((int(f[0], 16), int(f[1], 16)))

blob = bytearray()
for name, t in tables:
    runs = []
    prev = None
    for cp in range(N):
        if t[cp] != prev:
            runs.append((cp << 8) | t[cp]); prev = t[cp]
    blob += struct.pack('<i', len(runs)) + b''.join(struct.pack('<I', r) for r in runs)
    print(name, len(runs), file=sys.stderr)
blob += struct.pack('<i', len(mirror)) + b''.join(struct.pack('<II', a, b) for a, b in mirror)
open(os.path.join(OUT, 'UnicodeTables.bin'), 'wb').write(zlib.compress(bytes(blob), 9))

def enum(name, doc, members, underlying='byte'):
    out = ['/// <summary>%s</summary>' % doc, 'public enum %s : %s' % (name, underlying), '{']
    for i, (m, comment) in enumerate(members):
        out.append('    %s = %d,%s' % (m, i, ('  // ' + comment) if comment else ''))
    return out

cs = ['// Generated by tools/GenerateUnicodeTables.py from the Unicode 15.0 data files; do not edit.',
      '// The order of every enum matches the values in UnicodeTables.bin.',
      '', 'namespace JalleDor.Unicode;', '']
cs += enum('Script', 'Unicode script property (Scripts.txt).', [(l, s) for l, s in scripts])
cs += ['', '    // Aliases without the underscores.', '    NewTaiLue = New_Tai_Lue,', '    TaiTham = Tai_Tham,']
cs += ['}', '']
cs += enum('EastAsianWidth', 'East_Asian_Width property (EastAsianWidth.txt).', [(camel(l), s) for s, l in ea]) + ['}', '']
cs += enum('LineBreakClass', 'Line_Break property (UAX #14, LineBreak.txt).', [(camel(l), s) for s, l in lb]) + ['}', '']
cs += enum('BidiClass', 'Bidi_Class property (UAX #9, DerivedBidiClass.txt).', [(s, l) for s, l in bc]) + ['}', '']
cs += enum('JoiningType', 'Joining_Type property (ArabicShaping.txt).', [(s, l) for s, l in jt]) + ['}', '']
cs += enum('JoiningGroup', 'Joining_Group property; only the groups the shaper tells apart.', [(l, '') for s, l in jg]) + ['}', '']
cs += enum('WordBreakClass', 'Word_Break property (UAX #29) plus Extended_Pictographic.', [(camel(l), '') for s, l in wb]) + ['}', '']
tags = ''.join(s for _, s in scripts)
cs += ['internal static partial class UnicodeTables', '{',
       '    /// <summary>ISO 15924 codes of <see cref="Script"/>, four characters each, in enum order.</summary>',
       '    internal const string ScriptTags = "%s";' % tags, '}', '']
open(os.path.join(OUT, 'UnicodeEnums.g.cs'), 'w').write('\n'.join(cs))
