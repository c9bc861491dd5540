#!/usr/bin/env python3
"""Writes stubs/sample.tek, the sample firmware archive for the stand-in clocks (format in README.md).
Each image's first line is the version text that a stand-in clock reports after running it; filler follows."""
import os, struct

SECTIONS = [  # type, version, first line, size in bytes
    (11, "3.12r1", "MULTISYNC 3.12r1", 400000),  # TNC100: MULTISYNC family clocks
    (5, "1.10r1", "LOADER 1.10r1", 60000),       # loader for legacy clocks
    (3, "2.40r1", "RCM 2.40r1", 200000),         # network module for legacy clocks
]

out = bytearray(b"TEK1" + struct.pack("<I", len(SECTIONS)))
for kind, version, first, size in SECTIONS:
    data = (first + "\n").encode()
    data += bytes((i * 7 + 3) & 0xFF for i in range(size - len(data)))
    out += struct.pack("<IB", kind, len(version)) + version.encode() + struct.pack("<I", len(data)) + data
out += b"TEK$"
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "sample.tek"), "wb") as f:
    f.write(out)
