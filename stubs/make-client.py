#!/usr/bin/env python3
"""STAND-IN game client for GhostSentinel: makes, in the folder it is given, the files the
launcher's jobs look for. The game itself is not rebuilt: system/l2.exe is a placeholder file.

Usage: python3 stubs/make-client.py DIR
"""
import os
import sys


def put(root, relative, data):
    path = os.path.join(root, *relative.split('/'))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data if isinstance(data, bytes) else data.encode('utf-8'))


def main(root):
    put(root, 'system/l2.exe', 'Stand-in for the game client: a placeholder, not a program.\r\n')
    put(root, 'system/Interface.u', 'Stand-in Interface.u\r\n')
    put(root, 'system/GhostFeatureLab.u', 'Stand-in GhostFeatureLab.u\r\n')
    put(root, 'system/Option.ini', '[Video]\r\nTextureDetail=2\r\nSkipAnim=0\r\n[Game]\r\nLanguage=ru\r\n')
    put(root, 'system/User.ini', '[Engine.Input]\r\nMiddleMouse=rmd2\r\n'
        'MouseWheelUp=ZoomOutPress Speed=17.0\r\nMouseWheelDown=ZoomInPress Speed=19.0\r\n')
    put(root, 'system/L2.log', '(08:24:20) Log: normal gameplay\r\n'
        '(08:24:22) Critical: ExRotation <- UNetworkHandler::Tick\r\n'
        'History: XMLUIManager::ExecuteUIEvent <+ ID:540, param=Type=2 Msg=secret chat text <- SayPacket2\r\n'
        'History: UObject::execClassContext\r\n')
    # A fixed pattern, byte for byte the same every time: resources/numbered-icons.json describes it.
    put(root, 'SysTextures/Icon.utx', bytes((i * 37 + 11) % 251 + 1 for i in range(4096)))


if __name__ == '__main__':
    if len(sys.argv) != 2:
        sys.exit(__doc__)
    main(sys.argv[1])
