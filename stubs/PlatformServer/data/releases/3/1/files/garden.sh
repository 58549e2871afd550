#!/bin/sh
# Stand-in for the platform server's second sample game: starts and exits.
sleep 1
