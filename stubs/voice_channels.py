#!/usr/bin/env python3
# Part of the voice-server stand-in (Debian's mumble-server): gives every seat of data.json that has
# a voice channel a channel whose name holds its frequency, through the server's Ice interface.
import json, sys, time

import Ice

Ice.loadSlice("-I/usr/share/ice/slice /usr/share/slice/Murmur.ice")
import Murmur  # noqa: E402


def main(data):
    with open(data, encoding="utf-8") as f:
        wanted = [s["channel"] for s in json.load(f)["seats"] if s.get("channel")]
    with Ice.initialize(sys.argv) as ice:
        for _ in range(60):
            try:
                meta = Murmur.MetaPrx.checkedCast(ice.stringToProxy("Meta:tcp -h 127.0.0.1 -p 6502"))
                server = meta.getServer(1)
                have = {c.name for c in server.getChannels().values()}
                break
            except Ice.Exception:
                time.sleep(0.5)
        else:
            print("voice server Ice not reachable", flush=True)
            return 1
        for name in wanted:
            if name not in have:
                server.addChannel(name, 0)
        print("voice channels:", ", ".join(wanted), flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1]))
