#!/bin/sh
echo "Demo 2.0.1 $@"
