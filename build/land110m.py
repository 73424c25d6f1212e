#!/usr/bin/env python3
"""Writes ne_110m_land.geojson (Natural Earth 1:110m land, public domain) from the TopoJSON land-110m.json
of the npm package world-atlas (2.0.2):
    npm pack world-atlas@2.0.2 && tar xzf world-atlas-2.0.2.tgz
    python3 build/land110m.py package/land-110m.json DaldeLia.App/ne_110m_land.geojson
"""
import json, sys

topo = json.load(open(sys.argv[1]))
sx, sy = topo["transform"]["scale"]; tx, ty = topo["transform"]["translate"]
arcs = []
for arc in topo["arcs"]:                       # quantized, delta-encoded positions
    x = y = 0; pts = []
    for dx, dy in arc:
        x += dx; y += dy
        pts.append([round(x * sx + tx, 3), round(y * sy + ty, 3)])
    arcs.append(pts)

def ring(idx):
    out = []
    for i in idx:                              # ~i walks arc i backwards
        pts = arcs[i] if i >= 0 else arcs[~i][::-1]
        out.extend(pts if not out else pts[1:])
    return out

feats = []
for g in topo["objects"]["land"]["geometries"]:
    polys = g["arcs"] if g["type"] == "MultiPolygon" else [g["arcs"]]
    feats.append({"type": "Feature", "properties": {},
                  "geometry": {"type": "MultiPolygon", "coordinates": [[ring(r) for r in p] for p in polys]}})
json.dump({"type": "FeatureCollection", "features": feats}, open(sys.argv[2], "w"), separators=(",", ":"))
