// The streets of the living town, laid out from the town itself: every car or bus that stands
// in a placed set stands on its street and faces along it, so each such spot gives one lane
// running through it. Traffic drives a loop around a lane (out on one side, a U-turn at the
// end, back on the other side), keeping clear of the vehicle that stands there; walkers follow
// the nearest lane's direction. All coordinates are metres relative to the town origin, x and
// z on the ground, y up.

// How far a lane runs either side of the spot it was laid out from.
export const LANE_HALF_LENGTH = 18;
// How far from a lane a walker still counts as being on its street.
export const STREET_REACH = 30;

const CAR = 0, BUS = 4;

function finite(value, what) {
    if (typeof value !== 'number' || !Number.isFinite(value)) throw new Error('Invalid street value: ' + what);
    return value;
}

function triple(value, what) {
    if (!Array.isArray(value) || value.length !== 3) throw new Error('Invalid street point: ' + what);
    return [finite(value[0], what), finite(value[1], what), finite(value[2], what)];
}

// The placed set's own frame: mirror in x (a "~m" variant), turn by its quarter turns, move to
// its lot. Directions use the same turn without the move.
export function setFrame(set) {
    const id = String(set.m);
    const parts = id.split('~');
    const mirrored = parts.length > 1 && parts[parts.length - 1] === 'm';
    const turn = -finite(set.q, 'quarter turns') * Math.PI / 2;
    const cos = Math.cos(turn), sin = Math.sin(turn);
    const lot = triple(set.c, 'set offset');
    const rotate = (x, z) => {
        if (mirrored) x = -x;
        return [x * cos + z * sin, -x * sin + z * cos];
    };
    return {
        model: id,
        source: parts[0],
        point(p) { const [x, z] = rotate(p[0], p[2]); return [x + lot[0], p[1] + lot[1], z + lot[2]]; },
        direction(f) { return rotate(f[0], f[1]); }
    };
}

// One lane per car or bus standing in a placed set.
export function buildStreets(motion) {
    const lanes = [];
    const meta = motion.VehicleMeta || {};
    for (const set of motion.Sets || []) {
        const frame = setFrame(set);
        const spots = meta[frame.model] || meta[frame.source] || [];
        for (const spot of spots) {
            if (spot.k !== CAR && spot.k !== BUS) continue;
            const size = triple(spot.s, 'vehicle size');
            const centre = frame.point(triple(spot.c, 'vehicle centre'));
            if (!Array.isArray(spot.f) || spot.f.length !== 2) throw new Error('Invalid street direction.');
            let [dx, dz] = frame.direction([finite(spot.f[0], 'direction'), finite(spot.f[1], 'direction')]);
            const length = Math.hypot(dx, dz);
            if (length < 1e-6) continue;
            dx /= length; dz /= length;
            lanes.push({
                id: lanes.length, kind: spot.k, model: frame.model, source: frame.source,
                x: centre[0], y: centre[1], z: centre[2], dx, dz,
                half: LANE_HALF_LENGTH,
                // The standing vehicle: half its length, its width and height.
                standingHalf: size[0] / 2, standingWidth: size[2], standingHeight: size[1],
                taken: false
            });
        }
    }
    return { lanes };
}

// The lane nearest to a ground point within reach: the lane, how far along it the point lies
// (from its centre) and how far to its side.
export function nearestLane(streets, x, z, reach = STREET_REACH) {
    let best = null;
    for (const lane of streets.lanes) {
        const rx = x - lane.x, rz = z - lane.z;
        const along = rx * lane.dx + rz * lane.dz;
        const across = -rx * lane.dz + rz * lane.dx;
        const outside = Math.max(0, Math.abs(along) - lane.half);
        const distance = Math.hypot(outside, across);
        if (distance <= reach && (best === null || distance < best.distance)) best = { lane, along, across, distance };
    }
    return best;
}

// The loop a vehicle drives around a lane at a side offset: its length in metres.
export function loopLength(lane, offset) {
    return 4 * lane.half + 2 * Math.PI * offset;
}

// Where on its loop a vehicle is after s metres: position, heading (unit x, z), whether it is
// in a turn, and how far ahead the next turn starts.
export function loopPose(lane, offset, s) {
    const straight = 2 * lane.half, turn = Math.PI * offset;
    const total = 2 * straight + 2 * turn;
    s = ((s % total) + total) % total;
    const dx = lane.dx, dz = lane.dz;
    // The side of the outward leg, at right angles to the lane.
    const nx = -dz, nz = dx;
    if (s < straight) {
        const a = s - lane.half;
        return { x: lane.x + dx * a + nx * offset, z: lane.z + dz * a + nz * offset, hx: dx, hz: dz,
            turning: false, toTurn: straight - s };
    }
    s -= straight;
    if (s < turn) {
        // Around the far end: from the outward side, through the front, to the return side.
        const phi = s / offset;
        const ex = lane.x + dx * lane.half, ez = lane.z + dz * lane.half;
        const c = Math.cos(phi), n = Math.sin(phi);
        return { x: ex + nx * offset * c + dx * offset * n, z: ez + nz * offset * c + dz * offset * n,
            hx: -nx * n + dx * c, hz: -nz * n + dz * c, turning: true, toTurn: 0 };
    }
    s -= turn;
    if (s < straight) {
        const a = lane.half - s;
        return { x: lane.x + dx * a - nx * offset, z: lane.z + dz * a - nz * offset, hx: -dx, hz: -dz,
            turning: false, toTurn: straight - s };
    }
    s -= straight;
    // Around the near end, back to the outward side.
    const phi = s / offset;
    const bx = lane.x - dx * lane.half, bz = lane.z - dz * lane.half;
    const c = Math.cos(phi), n = Math.sin(phi);
    return { x: bx - nx * offset * c - dx * offset * n, z: bz - nz * offset * c - dz * offset * n,
        hx: nx * n - dx * c, hz: nz * n - dz * c, turning: true, toTurn: 0 };
}
