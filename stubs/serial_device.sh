#!/bin/sh
# Stands for a serial device (the printer, the device on a COM port): a socat pty pair whose end
# LINK the program opens as its serial port; what the program sends is appended to LINK.out.
# Usage: sh stubs/serial_device.sh /tmp/melbemex-printer
exec socat -u pty,raw,echo=0,link="$1" OPEN:"$1.out",creat,append
