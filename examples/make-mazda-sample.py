#!/usr/bin/env python3
# Writes a 0x3C0000-byte zero-filled sample laid out like a Mazda diesel file: the six tables of the
# first factory reference in src/MazdaDieselOriginals.cs, each at its Starts offset.
# Usage: python3 examples/make-mazda-sample.py OUT.bin
import base64, os, re, sys

if len(sys.argv) != 2: sys.exit("usage: python3 examples/make-mazda-sample.py OUT.bin")
source = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "MazdaDieselOriginals.cs")
text = open(source, encoding="utf-8").read()
block = text[text.index("new Reference {"):]
block = block[:block.index("}}")]
starts = [int(x) for x in re.search(r"Starts\s*=\s*new\[\]\s*\{([^}]*)\}", block).group(1).split(",")]
tables = [base64.b64decode(x) for x in re.findall(r'FromBase64String\("([^"]*)"\)', block)]
if len(starts) != 6 or len(tables) != 6: sys.exit("expected six Starts and six Tables in the first reference")
data = bytearray(0x3C0000)
for start, table in zip(starts, tables): data[start:start + len(table)] = table
with open(sys.argv[1], "xb") as out: out.write(data)
print(sys.argv[1], len(data), "bytes")
